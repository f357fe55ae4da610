/*
 * Moves one DLL between the application's bin folder and an exchange package. List offers the
 * top-level *.dll names, and GenerateElement copies bin\<entityName> to the path
 * Exchange.ElementPath gives. AcceptElement checks that the target stays inside bin before copying
 * the packaged file back. Missing source files are skipped and missing target directories are
 * created.
 */
using Fetch.Common;
using Salary.Common;
using Salary.Common.Context;
using System;
using System.IO;
using Salary.SystemFramework;
namespace Salary.Feedback
{
	public class DLLExchangeEntity : IExchangerEntity
	{
		public string Name;
		public string entityName;
		public Exchange exchange;
		string binPath;

		/// <summary>
		/// The Display argument is not stored; the Display property returns entityName.
		/// </summary>
		public DLLExchangeEntity(Exchange _exchange, string name, string keyValue,string Display )
		{
			exchange = _exchange;
			Name = name;
			entityName = keyValue;	
			// At most one trailing backslash is removed before \bin is added, so "C:\app\" and
			// "C:\app" both give "C:\app\bin".
			if(ApplicationConfiguration.AppRoot.EndsWith("\\"))
				binPath = ApplicationConfiguration.AppRoot.Substring(0,ApplicationConfiguration.AppRoot.Length -1);
			else
                binPath = ApplicationConfiguration.AppRoot;
			binPath += @"\bin";
		}

		public Fetch.Common.NameValueCollection List(Context context) 
		{
			// Only the top level of bin is searched, and the bare file name serves as both name
			// and value.
			string[] files = System.IO.Directory.GetFiles(binPath,"*.dll");
			Fetch.Common.NameValueCollection nvc = new Fetch.Common.NameValueCollection();
			for(int i=0;i<files.Length;i++)
			{
				Fetch.Common.NameValue nv = 
					new Fetch.Common.NameValue(System.IO.Path.GetFileName(files[i]), System.IO.Path.GetFileName(files[i]));
				nvc.Add(nv);
			}
			return nvc;
		}
		public string ConfigName { 
			get { return Name; }
		}
		public string EntityName {
			get { return entityName; }
		}
		public string Display {
			get { return entityName; }
		}
		public void GenerateElement(Salary.Common.Context.Context context) 
		{
			string path = binPath +@"\" + entityName;
			PutEntityToBag(this, path);
		}
		public void PutEntityToBag(IExchangerEntity entity,string path) 
		{
			string element = exchange.ElementPath(entity);
			string dir = System.IO.Path.GetDirectoryName(element);
			if(!System.IO.Directory.Exists(dir))
				System.IO.Directory.CreateDirectory(dir);
			// Clearing the target's attributes first lets Copy overwrite a read-only file.
			if(System.IO.File.Exists(path)) 
			{
				if(System.IO.File.Exists(element))
					System.IO.File.SetAttributes(element, FileAttributes.Normal);
				System.IO.File.Copy(path, element, true);
			}
		}

		public void AcceptElement(Salary.Common.Context.Context context) 
		{
			string path = binPath +@"\" + entityName;
			// Rejects an entityName that resolves outside bin, e.g. "..\web.config", before
			// anything is written.
			EnsureUnderFolder(binPath, path);
			GetElementFromBag(this, path);
		}

		private void EnsureUnderFolder(string basePath, string path)
		{
			// The appended backslash keeps a sibling such as "C:\app\bin2" from passing the
			// case-insensitive prefix test.
			string root = Path.GetFullPath(basePath + @"\");
			string full = Path.GetFullPath(path);
			if(!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Entity path is outside of the bin folder: " + entityName);
		}
		public void GetElementFromBag(IExchangerEntity entity,string path) 
		{
			string element = exchange.ElementPath(entity);
			string dir = System.IO.Path.GetDirectoryName(path);
			if(!System.IO.Directory.Exists(dir))
				System.IO.Directory.CreateDirectory(dir);
			if(System.IO.File.Exists(element)) 
			{
				try 
				{
					if(System.IO.File.Exists(path))
						System.IO.File.SetAttributes(path, FileAttributes.Normal);		
					System.IO.File.Copy(element, path, true);
				} 
				catch(Exception ex) 
				{
					// If the copy into bin fails, the packaged file is still saved to
					// bin\Temp\<entityName> and the exception is rethrown to the caller.
					string newPath = binPath +@"\" + "Temp";
					if(!System.IO.Directory.Exists(newPath))
						System.IO.Directory.CreateDirectory(newPath);
					if(System.IO.File.Exists(newPath + @"\" + entityName))
						System.IO.File.SetAttributes(newPath + @"\" + entityName, FileAttributes.Normal);
					System.IO.File.Copy(element, newPath + @"\" + entityName, true);
					throw ex;
				}
			}
		}
	}
}
