/*
 * Exchanges a report by copying its .xml and .xls files between the report resource folder and the
 * exchange bag. GenerateElement copies both into the bag. AcceptElement first passes the report
 * folder and report path to Exchange.EnsureUnderFolder, then copies both back. Each copy creates
 * the destination directory and skips a missing source without error. List offers every report
 * name as both name and value.
 */
using System.Collections.Generic;
using System.IO;
using Fetch.Common;

using Salary.Common.Context;
using Salary.SystemFramework;
using Salary.Query;
using Salary.Query.DataAccess;
using Salary.Rule;

namespace Salary.Feedback
{
	public class ReportExchangeEntity:IExchangerEntity
	{
		public string Name;
		public string entityName;
		public Exchange exchange;
		private string reportPath;

		public ReportExchangeEntity(Exchange _exchange,string name,string keyValue,string _display)
		{
			exchange= _exchange;
			Name=name;
			entityName=keyValue;
			reportPath = ApplicationConfiguration.GetResourceFileName("ReportConfig") ;
		}

		public NameValueCollection List(Context context)
		{
			Report[] reports= XmlReportDataAccess.ReportList();
			NameValueCollection ret = new NameValueCollection ();
			for( int i =0 ;i < reports.Length ;i++)
			    ret.Add (new NameValue(reports[i].Name, reports[i].Name));
			return ret;
		}

		#region IExchangerEntity 成员
		public string ConfigName
		{
			get{return Name;}
		}
		public string EntityName
		{
			get{return entityName;}
		}
		public string Display
		{
			get{return entityName;}
		}

		/// <summary>
		/// 将报表文件复制到包中。
		/// </summary>
		/// <param name="context"></param>
		public void GenerateElement(Context context)
		{
			PutEntityToBag(this,".xml");
			PutEntityToBag(this,".xls");
		}

		/// <summary>
		/// 从包中取回报表文件。
		/// </summary>
		public void AcceptElement(Context context)
		{
			Exchange.EnsureUnderFolder(reportPath, reportPath+"\\"+entityName);
			GetElementFromBag(this,".xml");
			GetElementFromBag(this,".xls");
		}

		public void PutEntityToBag(IExchangerEntity entity,string tag)
		{
			// Example: entityName "A" with tag ".xls" copies reportPath\A.xls to the element path
			// plus ".xls".
			string source = reportPath+"\\"+entityName+tag;

			var target = exchange.ElementPath(entity)+tag;
			var targetPath = Path.GetDirectoryName(target);
			//首先检查有否包的目录，没有则生成之。
			if(!Directory.Exists(targetPath )) Directory.CreateDirectory(targetPath);
			if(File.Exists(source))
			{
				// Attributes are reset first because File.Copy with overwrite throws on a
				// read-only destination.
				if(File.Exists(target))
					File.SetAttributes(target,FileAttributes.Normal);

				File.Copy(source,target,true);
			}
		}


		public void GetElementFromBag(IExchangerEntity entity,string tag)
		{
			string target = reportPath+"\\"+entityName+tag;

			var source = exchange.ElementPath(entity)+tag;
			string targetPath = Path.GetDirectoryName(target);
			//创建目标路径
			if(!Directory.Exists(targetPath)) Directory.CreateDirectory(targetPath);
			if(File.Exists(source))
			{
				if(File.Exists(target))
					File.SetAttributes(target,FileAttributes.Normal);
				File.Copy(source,target,true);
			}
		}
		
		#endregion
    }
}
