/*
 * Builds and applies exchange bags: zip archives that hold a Tag.xml schema (ExchangeConfig) plus
 * one folder per configured element. An Exchange either unzips an existing bag in its constructor
 * or starts from a template config in GetBlank. AddEntity and RemoveEntity edit the entity list.
 * Generate asks each entity to write itself into a private temp folder and then zips that folder.
 * Accept checks version requirements, applies "系统" entities first and then the others, each in its
 * own transaction, records the new version and resets caches. Entities are created through
 * ObjectTypeSettings from the ClassName-to-Type map in nvc, and they call back into the Exchange
 * for their paths inside the bag.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Salary.Common.Context;
using Salary.Common.Expression;
using Salary.SystemFramework;
using Salary.Common.Field;
using Fetch.Common;

namespace Salary.Feedback
{
	/// <summary>
	/// One entry of the bag's entity list: the config element name, the key of the item, its
	/// display text and its ordering index.
	/// </summary>
	public class DTOEntity
	{
		public string ConfigName;
		public string KeyValue;
		public string Display;
		/// <summary>
		/// Ordering position; AfterRead loads entries sorted by it, and AddEntity gives a new entry
		/// the last entry's index plus one.
		/// </summary>
		public long index;
		public DTOEntity()
		{
		}
	}
	/// <summary>
	/// 接受数据快包或生成数据快包的客户端实例。
	/// </summary>
	public class Exchange
	{
		/// <summary>
		/// Bag comment cached for Accept, which reads Version and NeedVersions from it; the
		/// constructor fills it from GetComment and SetComment replaces it.
		/// </summary>
		private DTOComment _Comment=new DTOComment();
		/// <summary>
		/// Returns a new array each call; messages pile up across Accept and Generate calls and are
		/// not cleared here.
		/// </summary>
		public string[] ErrorMessage
		{
			get
			{
				return(string[])_ErrorMessage.ToArray(typeof(string));
			}
		}
		private ArrayList _ErrorMessage=new ArrayList();
		//本机版本不符合接受条件，快包未被接受
		private bool versionRejected=false;
		//自带解压路径
		private string basePath = "";
		//ExchangeConfig的实例，表示一个紧凑格式的Schema(Data Map)
		internal ExchangeConfig config;
		//数据快包文件名
		internal string bagFile;
		//数据实体列表
		private ArrayList Entities = new ArrayList();
		//部分配置信息
		System.Collections.Specialized.NameValueCollection nvc = new System.Collections.Specialized.NameValueCollection();
		/// <summary>
		/// When not Guid.Empty, Accept posts a progress message to BackgroundTaskContainer before
		/// each entity it applies.
		/// </summary>
		public System.Guid bktaskId = System.Guid.Empty;
		/// <summary>
		/// Set during Accept when a "系统" entity's EntityName is Feedback.dll (case-insensitive);
		/// the bag is then copied aside instead of applying the remaining entities.
		/// </summary>
		public bool DelayLoad = false;
		/// <summary>
		/// ToArray copies references, so changing a returned DTOEntity's fields changes the entry
		/// in the list.
		/// </summary>
		public DTOEntity[] ExchangeEntites
		{
			get
			{
				return (DTOEntity[])Entities.ToArray(typeof(DTOEntity));
			}
		}
		/// <summary>
		/// Used only by GetBlank, which assigns config and paths itself.
		/// </summary>
		private Exchange()
		{
		}
		/// <summary>
		/// 通过数据快包名构造一个Exchange实例
		/// </summary>
		/// <param name="BagFile"></param>
		public Exchange(string BagFile)
		{
			// Each instance unzips into its own Guid-named folder under Temp\Exchange, so two
			// exchanges never share extracted files; Tag.xml from the bag then becomes config.
			bagFile=BagFile;
			basePath=ApplicationConfiguration.ApplicationFilePath+"\\Temp\\Exchange\\"+Guid.NewGuid().ToString();
			Fetch.Common.ZipFile zip=new ZipFile();
			zip.Unzipdir=basePath;
			zip.Zipname=BagFile;
			zip.Unzip();
			string tagFile=basePath+"\\Tag.xml";
			//读取数据Shema，可编辑
			config=new ExchangeConfig();
			config.ReadXml(tagFile);
			AfterRead();
			_Comment=GetComment();
		}
		/// <summary>
		/// 读取ExchangeConfig中的类型定义和数据实体列表
		/// </summary>
		private void AfterRead()
		{
			// Builds the ClassName-to-Type map that ObjectTypeSettings uses;
			// NameValueCollection.Add appends rather than replaces, so running this twice would
			// give doubled values per class.
			for(int i=0;i<config.ElementClass.Rows.Count;i++)
			{
				ExchangeConfig.ElementClassRow c=(ExchangeConfig.ElementClassRow)config.ElementClass.Rows[i];
				nvc.Add(c.ClassName,c.Type);
			}
			// Sorting by the index column makes Entities follow the stored order no matter how the
			// rows sit in the XML.
			foreach(ExchangeConfig.ExchangeEntityRow e in config.ExchangeEntity.Select("","index"))
			{
				DTOEntity dto=new DTOEntity();
				dto.KeyValue=e.KeyValue;
				dto.ConfigName=e.Name;
				dto.Display=e.Display;
				dto.index=e.index;
				Entities.Add(dto);
			}
		}
		
		/// <summary>
		/// 创造一个空的Exchange实例
		/// </summary>
		/// <param name="BagFile"></param>
		/// <returns></returns>
		static public Exchange GetBlank(string BagFile)
		{
			// No archive is read; element definitions come from the ConfigExchange.xml template.
			// If it is missing, config stays empty, so ListElement returns nothing and no entity
			// can be created.
			Exchange exc=new Exchange();
			exc.config=new ExchangeConfig();
			exc.basePath=ApplicationConfiguration.ApplicationFilePath+"\\Temp\\Exchange\\"+Guid.NewGuid().ToString();
			exc.bagFile=BagFile;
			string fileName=ApplicationConfiguration.GetResourceFileName("基本配置\\ConfigExchange.xml");
			if(File.Exists(fileName))
			{
				exc.config.ReadXml(fileName);
				exc.AfterRead();
			}
			return exc;
		}
		/// <summary>
		/// 接受数据快包
		/// </summary>
		/// <param name="context"></param>
		public void Accept(Context context)
		{
			// Applies every entity including "系统" ones, then, unless the version gate rejected the
			// bag, writes a "time|version" line to Update\Log.txt. The log is written even when
			// DelayLoad was set or entities failed. A blank Version still creates an empty log
			// file but adds no line. Any IO error is swallowed.
			Accept(context,false);
			if(versionRejected)
				return;
			//记录版本升级
			String path = ApplicationConfiguration.ApplicationFilePath;
			string dirPath=path+"\\Update";
			string filePath=dirPath+"\\Log.txt";
			try
			{
				if(!Directory.Exists(dirPath))
					Directory.CreateDirectory(dirPath);

				if(!File.Exists(filePath))
				{
					using(StreamWriter sw=File.CreateText(filePath))
					{
						if(_Comment.Version.Trim()!="")
						{
							sw.WriteLine(DateTime.Now.ToString()+"|"+_Comment.Version.Trim());
							sw.Flush();
							sw.Close();
						}
					}
				}
				else
				{
					using(StreamWriter sw=File.AppendText(filePath))
					{
						if(_Comment.Version.Trim()!="")
						{
							sw.WriteLine(DateTime.Now.ToString()+"|"+_Comment.Version.Trim());
							sw.Flush();
							sw.Close();
						}
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// noSys true skips the "系统" pass; everything else runs the same.
		/// </summary>
		public void Accept(Context context,bool noSys)
		{
			#region 接收数据是否符合接受条件    首先通过版本来判断被接受的数据快包类型，然后通过类型和版本号来判断接受条件
			// The stored 版本 value, if longer than 3 characters, is cut to its first 10; shorter
			// values count as "2.0". Each needed version is compared case-insensitively with both
			// the cut and the full value. Example: stored "3.1.0.0001-X" gives "3.1.0.0001", so a
			// bag needing "3.1.0.0001" passes; stored "1.0" gives "2.0".
			if(_Comment.NeedVersions.Length>0)
			{
				object o=context.ExecuteScalar("select parameter_value from ApplicationParameter where parameter_name='版本'");
				String version=o.ToString().Trim();
				if(version.Length>3)
				{
					if(version.Length>10)
						version=version.Substring(0,10);
				}
				else version="2.0";
				bool b=false;
				string version2=o.ToString().Trim();
				for(int i=0;i<_Comment.NeedVersions.Length;i++)
					if(string.Compare(_Comment.NeedVersions[i].Trim(),version,true)==0||string.Compare(_Comment.NeedVersions[i].Trim(),version2,true)==0)
					{
						b=true;
						break;
					}
				// Rejection happens before any change to the database, and the flag makes the
				// one-argument Accept skip the log.
				if(!b)
				{
					_ErrorMessage.Add("接收时出现错误，具体原因：本机目前的版本不符合接受条件，至少要以下版本："+string.Join("，",_Comment.NeedVersions));
					versionRejected=true;
					return;
				}
			}
			#endregion
			StringCollection reset=new StringCollection();

			//加载必要的更新模块
			DelayLoad = false ;
			// "系统" entities run outside an explicit transaction and with no catch, so an exception
			// here leaves Accept. Select(...)[0] throws when ConfigElement has no row of that
			// name.
			if(noSys==false)
			{
				ObjectTypeSettings os=new ObjectTypeSettings(nvc,"系统");
				for(int i=0;i<Entities.Count;i++)
				{
					DTOEntity dto=(DTOEntity)Entities[i];
					ExchangeConfig.ConfigElementRow element=(ExchangeConfig.ConfigElementRow)config.ConfigElement.Select("Name='"+dto.ConfigName+"'")[0];
					if(element.ClassName=="系统")
					{
						IExchangerEntity entity=(IExchangerEntity)os.Create(this,dto.ConfigName,dto.KeyValue,dto.Display);
						if(this.bktaskId!=System.Guid.Empty)
							BackgroundTaskContainer.SetMessage(this.bktaskId,"正在更新："+entity.Display);
						entity.AcceptElement(context);
						if(string.Compare(entity.EntityName,"Feedback.dll",true)==0)
							this.DelayLoad =true;
					}
				}
			}
			
			// The bag is copied to ExchangeTemp\<LoginName>.exchange, clearing attributes first so
			// a read-only older copy can be overwritten. In this branch no other entity, version
			// change or cache reset is applied.
			if(this.DelayLoad)
			{
				string dstFile=ApplicationConfiguration.ApplicationFilePath+"\\ExchangeTemp\\";
				if (!Directory.Exists(dstFile))
					Directory.CreateDirectory(dstFile);
				dstFile=dstFile+context.Logon.LoginName+".exchange";
				if(File.Exists(dstFile))
					File.SetAttributes(dstFile,FileAttributes.Normal);
				File.Copy(this.bagFile,dstFile,true);
			}
			else
			{
				// Each non-system entity gets its own transaction. A failure rolls back only that
				// entity, records a message and lets the loop go on.
				for(int i=0;i<Entities.Count;i++)
				{
					DTOEntity dto=(DTOEntity)Entities[i];
					try
					{
						ExchangeConfig.ConfigElementRow element=(ExchangeConfig.ConfigElementRow)config.ConfigElement.Select("Name='"+dto.ConfigName+"'")[0];
						if (element.ClassName!="系统")
						{
							context.BeginTrans();
							ObjectTypeSettings os=new ObjectTypeSettings(nvc,element.ClassName);
							IExchangerEntity entity=(IExchangerEntity)os.Create(this,dto.ConfigName,dto.KeyValue,dto.Display);
							if(this.bktaskId!=System.Guid.Empty)
								BackgroundTaskContainer.SetMessage(this.bktaskId,"正在更新："+entity.Display);
							entity.AcceptElement(context);
							context.Commit();
							// A ResetKey is collected only after a commit, and only once;
							// StringCollection.Contains compares case-sensitively.
							if(!element.IsNull("ResetKey")&&element.ResetKey!=""&&element.ResetKey!=null&&!reset.Contains(element.ResetKey))
								reset.Add(element.ResetKey);
						}
					}
					catch(Exception e)
					{
						_ErrorMessage.Add("接收"+dto.ConfigName+"："+dto.Display+" 时出现错误，具体原因："+e.Message);
						context.Rollback();
					}
				}
				// Runs even if some entities failed, and outside any transaction: the 版本 row is
				// deleted and reinserted. When the old value is longer than 10 characters, its
				// tail after character 10 is kept if the new version has at most 10 characters.
				// Example: old "3.1.0.0001-X", new "3.2.0.0001" gives "3.2.0.0001-X". Otherwise
				// the new version is stored alone.
				if(_Comment.Version.Trim()!="")
				{
					string str=(string)context.ExecuteScalar("select parameter_value from ApplicationParameter where parameter_name='版本'");
					context.ExecuteNonQuery("delete from ApplicationParameter where parameter_name='版本'");
					if(str.Length>3)
					{
						string appendStr=str.Length>10?str.Substring(10):"";
						if(appendStr=="")
							context.ExecuteNonQuery("insert into ApplicationParameter (parameter_name,parameter_value,parameter_datatype)values('版本','"+_Comment.Version.Trim().Replace("'","''")+"','c')");
						else
							if(_Comment.Version.Trim().Length<11)
							context.ExecuteNonQuery("insert into ApplicationParameter (parameter_name,parameter_value,parameter_datatype)values('版本','"+_Comment.Version.Trim().Replace("'","''")+appendStr.Replace("'","''")+"','c')");
						else
							context.ExecuteNonQuery("insert into ApplicationParameter (parameter_name,parameter_value,parameter_datatype)values('版本','"+_Comment.Version.Trim().Replace("'","''")+"','c')");

					}
					else
						context.ExecuteNonQuery("insert into ApplicationParameter (parameter_name,parameter_value,parameter_datatype)values('版本','"+_Comment.Version.Trim().Replace("'","''")+"','c')");
				}
				// Caches are reset once per distinct key, after all entities are done.
				for(int i=0;i<reset.Count;i++)
					ResetCache.Reset(reset[i] ,context);
			}
		}
		/// <summary>
		/// 生成数据快包
		/// </summary>
		/// <param name="context"></param>
		public void Generate(Context context)
		{
			// A failing entity is recorded and skipped, but the bag is still written. Tag.xml
			// keeps that entity's list row even though its data is missing.
			for(int i=0;i<Entities.Count;i++)
			{
				DTOEntity dto=(DTOEntity)Entities[i];
				try
				{
					ExchangeConfig.ConfigElementRow element=(ExchangeConfig.ConfigElementRow)config.ConfigElement.Select("Name='"+dto.ConfigName+"'")[0];
					ObjectTypeSettings os=new ObjectTypeSettings(nvc,element.ClassName);
					IExchangerEntity entity=(IExchangerEntity)os.Create(this,dto.ConfigName,dto.KeyValue,dto.Display);
					entity.GenerateElement(context);
				}
				catch(Exception e)
				{
					_ErrorMessage.Add("生成"+dto.ConfigName+"："+dto.Display+" 时出现错误，具体原因："+e.Message);
				}
			}
			//写入Schema
			if(!Directory.Exists(basePath))
				Directory.CreateDirectory(basePath);
			string tagFile=basePath+"\\Tag.xml";
			config.WriteXml(tagFile);
			//系统自带的压缩类
			Fetch.Common.ZipFile zip=new ZipFile();
			zip.Unzipdir=basePath;
			zip.Zipname=bagFile;
			zip.AddFolder(basePath);
			zip.Run();
		}
		/// <summary>
		/// 添加一个对象到数据快包对象列表
		/// </summary>
		/// <param name="configName"></param>
		/// <param name="keyValue"></param>
		/// <param name="display"></param>
		public void AddEntity(string configName,string keyValue,string display)
		{
			// A match on ConfigName and KeyValue, case-insensitive, only updates the in-memory
			// Display; the ExchangeEntity row keeps its old Display and no row is added.
			long index=0;
			DTOEntity dto=new DTOEntity();
			dto.ConfigName=configName;
			dto.KeyValue=keyValue;
			dto.Display=display;
			for(int i=0;i<Entities.Count;i++)
			{
				DTOEntity entity=(DTOEntity) Entities[i];
				if(string.Compare(entity.ConfigName,dto.ConfigName,true)==0 && string.Compare(entity.KeyValue,dto.KeyValue,true)==0)
				{
					entity.Display=display;
					return;
				}
				// The last entry's index is used, so the new index is last plus one. Example:
				// indexes 1, 2, 5 give 6; an empty list gives 1.
				index=entity.index;
			}
			//计算在列表中的位置
            index ++;
			dto.index=index;
			Entities.Add(dto);
			config.ExchangeEntity.AddExchangeEntityRow(configName,keyValue,display,index);
		}
		/// <summary>
		/// 从数据快包对象列表中去除一个数据对象
		/// </summary>
		/// <param name="configName"></param>
		/// <param name="keyValue"></param>
		public void RemoveEntity(string configName,string keyValue)
		{
			// Removes the first matching entry from the list and every matching config row. The
			// other entries keep their indexes, with no renumbering.
			DTOEntity remove=new DTOEntity();
			remove.ConfigName=configName;
			remove.KeyValue=keyValue;
			for(int i=0;i<Entities.Count;i++)
			{
				DTOEntity dto=(DTOEntity) Entities[i];
				if(string.Compare(dto.ConfigName,remove.ConfigName,true)==0 && string.Compare(dto.KeyValue,remove.KeyValue,true)==0)
				{
					Entities.RemoveAt(i);
					// Select returns a detached array, so removing rows from the table while
					// looping over it is allowed.
					foreach(ExchangeConfig.ExchangeEntityRow e in config.ExchangeEntity.Select(""))
						if(string.Compare(e.Name,remove.ConfigName,true)==0 && string.Compare(e.KeyValue,remove.KeyValue,true)==0)
							config.ExchangeEntity.Rows.Remove(e);
					break;
				}
			}
		}
		/// <summary>
		/// 列出在可导出数据快包的数据项目，例如数据表，文件资源或系统参数。
		/// </summary>
		/// <returns></returns>
		public string[] ListElement()
		{
			// Element names in table order, taken from config, not from the entity list.
			string[] array=new string[config.ConfigElement.Count];
			for(int i=0;i<config.ConfigElement.Count;i++)
				array[i]=((ExchangeConfig.ConfigElementRow)config.ConfigElement.Rows[i]).Name;
			return array;
		}
		/// <summary>
		/// 列出某个可导出的数据项目中的数据项
		/// </summary>
		/// <param name="elementName"></param>
		/// <param name="context"></param>
		/// <returns></returns>
		public Fetch.Common.NameValueCollection ListExhcangableEntity(string elementName,Context context)
		{
			// Returns null unless exactly one element has this name. The entity is built with null
			// key and display only so it can list candidates.
			DataRow[] rows=config.ConfigElement.Select("Name='"+elementName+"'");
			if(rows.Length==1)
			{
				string className=(string) rows[0]["ClassName"];
				ObjectTypeSettings os=new ObjectTypeSettings(nvc,className);
				IExchangerEntity entity=(IExchangerEntity) os.Create(this,elementName,null,null);
				return entity.List(context);
			}
			else
				return null;
		}
		/// <summary>
		/// 获得一个数据项目在数据快包中的路径
		/// </summary>
		/// <param name="entity"></param>
		/// <returns></returns>
		public string ElementPath(IExchangerEntity entity)
		{
			// Shared by both entity types. Example: a DB entity with display "Foo" and key "7"
			// maps to basePath\<ConfigName>\Foo(7).
			return basePath+ "\\" + entity.ConfigName + "\\" + entity.EntityName;
		}
		/// <summary>
		/// 获得一个数据项目在数据快包中附加信息的路径
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="info"></param>
		/// <returns></returns>
		public string ElementAddtionalInfoPath(IExchangerEntity entity, string info)
		{
			return basePath+ "\\" + entity.ConfigName +"\\"+ entity.EntityName + "\\"+ info;
		}
		/// <summary>
		/// 把一个文件加载到数据项目的一个附加信息中
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="infoName"></param>
		/// <param name="fileName"></param>
		public void PutAdditionalFileToBag(IExchangerEntity entity, string infoName, string fileName)
		{
			// Each infoName gets its own folder. A missing source file is ignored silently, and an
			// existing read-only copy is made normal before it is overwritten.
			string path=ElementAddtionalInfoPath(entity, infoName);
			if(!Directory.Exists(path))
				Directory.CreateDirectory(path);
			if(File.Exists(fileName))
			{
				string dstName=Path.GetFileName(fileName);
				if(File.Exists(path+"\\"+dstName))
					File.SetAttributes(path+"\\"+dstName,FileAttributes.Normal);
				File.Copy(fileName,path+"\\"+dstName,true);
			}
		}
		/// <summary>
		/// 获得数据项目的附加文件
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="infoName"></param>
		/// <returns></returns>
		public string[] GetAdditionalFileFromBag(IExchangerEntity entity, string infoName)
		{
			// Directory.GetFiles throws DirectoryNotFoundException if nothing was ever put under
			// this infoName.
			string path=ElementAddtionalInfoPath(entity, infoName);
			return Directory.GetFiles(path);
		}
		/// <summary>
		/// 把一个对象作为数据项目的附加信息并序列化成一个文件。
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="infoName"></param>
		/// <param name="information"></param>
		public void PutAdditionalInfomationToBag(IExchangerEntity entity, string infoName, object information)
		{
			// Here the info path is a file, whereas PutAdditionalFileToBag makes it a folder, so
			// one infoName can't serve both. The entity folder must already exist, since
			// FileStream does not create directories.
			string path=ElementAddtionalInfoPath(entity,infoName);
			BinaryFormatter bf=new BinaryFormatter();
			FileStream fs=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.Write);
			bf.Serialize(fs,information);
			fs.Close();
		}
		/// <summary>
		/// 从数据快包中获得一个数据项目的附加信息，反序列化成对象。
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="infoName"></param>
		/// <returns></returns>
		public object GetAdditionalInfomationFromBag(IExchangerEntity entity, string infoName)
		{
			// Reads back an object written by PutAdditionalInfomationToBag; the types must be
			// loadable in this process.
			string path=ElementAddtionalInfoPath(entity,infoName);
			BinaryFormatter bf=new BinaryFormatter();
			using(FileStream fs=new FileStream(path,FileMode.Open,FileAccess.Read))
				return bf.Deserialize(fs);
		}
		/// <summary>
		/// 接收时检查数据项目的目标路径在其目录之内
		/// </summary>
		internal static void EnsureUnderFolder(string basePath, string path)
		{
			// GetFullPath resolves ".." segments, and the trailing backslash stops a sibling such
			// as "Res2" from passing for "Res". Example: base C:\App\Res and path
			// C:\App\Res\..\x.rpt resolve to C:\App\x.rpt, which does not start with C:\App\Res\,
			// so it throws.
			string root = Path.GetFullPath(basePath + @"\");
			string full = Path.GetFullPath(path);
			if(!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Entity path is outside of its folder: " + path);
		}
		/// <summary>
		/// 获得数据快包的注释信息
		/// </summary>
		/// <returns></returns>
		public DTOComment GetComment()
		{
			// With no BagComment row, a default DTOComment is returned. Null columns leave the
			// defaults as they are. NeedVersions has one slot per NeedVersion row, and a row with
			// a null Version leaves a null slot.
			DTOComment comment=new DTOComment();
			if(config.BagComment.Rows.Count==0)
				return comment;
			ExchangeConfig.BagCommentRow row=(ExchangeConfig.BagCommentRow)config.BagComment.Rows[0];
			//BuildDate WorkingDate Builder Comment Version NeedVersions
			if (!row.IsBuildDateNull()) comment.BuildDate=row.BuildDate;
			if (!row.IsBuilderNull()) comment.Builder=row.Builder;
			if (!row.IsCommentNull()) comment.Comment=row.Comment;
			if (!row.IsVersionNull()) comment.Version=row.Version;
			if (!row.IsWorkingDateNull()) comment.WorkingDate=row.WorkingDate;
			comment.NeedVersions=new string[config.NeedVersion.Rows.Count];
			for(int i=0;i<comment.NeedVersions.Length;i++)
			{
				ExchangeConfig.NeedVersionRow row1=(ExchangeConfig.NeedVersionRow)config.NeedVersion.Rows[i];
				if (!row1.IsVersionNull()) comment.NeedVersions[i]=row1.Version;
			}
			return comment;
		}
		/// <summary>
		/// 设置数据快包的注释信息
		/// </summary>
		/// <param name="comment"></param>
		public void SetComment(DTOComment comment)
		{
			// Keeps a single BagComment row, creating it on first use. NeedVersion rows are
			// rebuilt and linked to it, and the cache is replaced so a later Accept uses the new
			// values.
			ExchangeConfig.BagCommentRow row;
			if(config.BagComment.Rows.Count==0)
			{
				row=config.BagComment.NewBagCommentRow();
				config.BagComment.AddBagCommentRow(row);
			}
			else
				row=(ExchangeConfig.BagCommentRow)config.BagComment.Rows[0];
			row.Version=comment.Version;
			row.Comment=comment.Comment;
			row.BuildDate=comment.BuildDate;
			row.WorkingDate=comment.WorkingDate;
			row.Builder=comment.Builder;
			config.NeedVersion.Rows.Clear();
			for(int i=0;i<comment.NeedVersions.Length;i++)
				config.NeedVersion.AddNeedVersionRow(comment.NeedVersions[i],row);
			_Comment=comment;
		}
	}
	/// <summary>
	/// 文件资源型的数据项目
	/// </summary>
	public class FileExchangeEntity:IExchangerEntity
	{
		/// <summary>
		/// Config element name, also the top folder inside the bag.
		/// </summary>
		public string Name;
		public string ResourceName;
		public string ResourceTag;
		/// <summary>
		/// The key value, a path relative to the resource folder without extension, such as
		/// "sub\a".
		/// </summary>
		public string entityName;

		public Exchange exchange;

		/// <summary>
		/// If FileElement does not have exactly one row for name, ResourceName and ResourceTag stay
		/// null. The Display argument is not kept.
		/// </summary>
		public FileExchangeEntity(Exchange _exchange,string name,string keyValue,string Display)
		{
			exchange=_exchange;
			Name=name;
			entityName=keyValue;
			//读取config中相应ItemName的设置
			DataRow[] rows=exchange.config.FileElement.Select("Name='"+name+"'");
			if(rows.Length==1)
			{
				ExchangeConfig.FileElementRow row=(ExchangeConfig.FileElementRow)rows[0];
				//然后依次设置资源剧本中的各属性
				ResourceName=row.ResourceName;
				ResourceTag=row.ResourceTag;
			}
		}
		#region IExchangerEntity 成员

		/// <summary>
		/// Lists every file with the ResourceTag extension under the resource folder, including
		/// subfolders, each as a name that is also its value.
		/// </summary>
		public Fetch.Common.NameValueCollection List(Context context)
		{
			string path=ApplicationConfiguration.GetResourceFileName(ResourceName+"\\");
			Fetch.Common.NameValueCollection nvc=new Fetch.Common.NameValueCollection();
			AddFolder(nvc,path,path);
			return nvc;
		}
		private void AddFolder(Fetch.Common.NameValueCollection nvc,string path,string root)
		{
			string[] files=Directory.GetFiles(path,"*."+ResourceTag);
			for(int i=0;i<files.Length;i++)
			{
				// Both Replace calls act on every occurrence, not just prefix and suffix. Example:
				// root "C:\R\", file "C:\R\sub\a.rpt", tag "rpt" gives "sub\a".
				files[i]=files[i].Replace(root,"").Replace("."+ResourceTag,"");
				NameValue nv=new NameValue(files[i],files[i]);
				nvc.Add(nv);
			}
			string[] dirs=Directory.GetDirectories(path);
			for(int i=0;i<dirs.Length;i++)
				AddFolder(nvc,dirs[i],root);
		}
		public string ConfigName
		{
			get
			{
				return Name;
			}
		}
		public string EntityName
		{
			get
			{
				return entityName;
			}
		}

		/// <summary>
		/// Returns the key, so progress messages show the relative path.
		/// </summary>
		public string Display
		{
			get
			{
				return entityName;
			}
		}
		/// <summary>
		/// A resource file that does not exist is skipped silently by PutEntityToBag.
		/// </summary>
		public void GenerateElement(Context context)
		{
			string fileName=ApplicationConfiguration.GetResourceFileName(ResourceName+"\\"+EntityName+"."+ResourceTag);
			//将资源文件附加到数据快包中
			PutEntityToBag(this,fileName);
		}

		/// <summary>
		/// The folder check runs before copying, so a key with ".." that leaves the resource folder
		/// throws and nothing is written.
		/// </summary>
		public virtual void AcceptElement(Context context)
		{
			string fileName=ApplicationConfiguration.GetResourceFileName(ResourceName+"\\"+EntityName+"."+ResourceTag);
			Exchange.EnsureUnderFolder(ApplicationConfiguration.GetResourceFileName(ResourceName),fileName);
			//将快包中相应路径中的资源文件还原成文件
			GetElementFromBag(this,fileName);
		}
		#endregion

		/// <summary>
		/// 将一个资源文件附加到数据快包的特定路径中。
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="path"></param>
		public void PutEntityToBag(IExchangerEntity entity, string path)
		{
			// Example: key "sub\a" and tag "rpt" give basePath\<Name>\sub\a.rpt; its parent folder
			// is created so nested keys work.
			string temp=exchange.ElementPath(entity)+"."+ResourceTag;
			string p=Path.GetDirectoryName(temp);
			if(!Directory.Exists(p))
				Directory.CreateDirectory(p);
			if(File.Exists(path))
			{
				if(File.Exists(temp))
					File.SetAttributes(temp,FileAttributes.Normal);
				File.Copy(path,temp,true);
			}
		}
		/// <summary>
		/// 将数据快包中特定路径的资源文件还原成资源文件
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="path"></param>
		public void GetElementFromBag(IExchangerEntity entity,string path)
		{
			// If the bag holds no file for this entity, only the target folder is created and any
			// existing target is left alone.
			string temp=exchange.ElementPath(entity)+"."+ResourceTag;
			string p=Path.GetDirectoryName(path);
			if(!Directory.Exists(p))
				Directory.CreateDirectory(p);
			if(File.Exists(path))
				File.SetAttributes(path,FileAttributes.Normal);
			if(File.Exists(temp))
			{
				if(File.Exists(path))
					File.SetAttributes(path,FileAttributes.Normal);
				File.Copy(temp,path,true);
			}
		}
	}
	/// <summary>
	/// 数据表模式的数据项目
	/// </summary>
	public class DBExchangeEntity:IExchangerEntity
	{
		/// <summary>
		/// One detail table linked to the master by ForeignKey; RelateTable and Relation optionally
		/// join through another table, and they default to "".
		/// </summary>
		public class Detail
		{
			public string Name;
			public string ForeignKey;
			public string DetailTable;
			public string RelateTable="";
			public string Relation="";
			public string Mode="";
			public string KeyField="";
		}
		public Exchange exchange;
		public string Name;
		public string MasterTable;
		public string KeyField;
		public string DisplayField;
		public string KeyValue;
		
		public Detail[] details;
		private string display="";

		/// <summary>
		/// 仅供继承的子类使用的构造方法
		/// </summary>
		/// <param name="_exchange"></param>
		public DBExchangeEntity(Exchange _exchange)
		{
			exchange=_exchange;
		}
		/// <summary>
		/// 构造一个用于从数据库提取或者向数据导入的数据项目
		/// </summary>
		/// <param name="_exchange"></param>
		/// <param name="name"></param>
		/// <param name="keyValue"></param>
		/// <param name="_display"></param>
		public DBExchangeEntity(Exchange _exchange,string name,string keyValue,string _display)
		{
			// If DBElement does not have exactly one row for name, the table fields stay null and
			// details stays null.
			exchange=_exchange;
			Name=name;
			KeyValue=keyValue;
			display=_display;
			//读取config中相应ItemName的设置
			DataRow[] rows=exchange.config.DBElement.Select("Name='"+name+"'");
			if(rows.Length==1)
			{
				ExchangeConfig.DBElementRow row=(ExchangeConfig.DBElementRow)rows[0];
				//然后依次设置资源剧本中的各属性
				MasterTable=row.MasterTableName;
				KeyField=row.KeyField;
				DisplayField=row.DisplayField;

				//依次设置DetailTable
				ExchangeConfig.DBDetailsRow[] drow=row.GetDBDetailsRows();
				details=new Detail[drow.Length];
				for(int i=0;i<drow.Length;i++)
				{
					details[i]=new Detail();
					details[i].DetailTable=drow[i].DetailTableName;
					details[i].ForeignKey=drow[i].ForeignKeyField;
					if(!drow[i].IsRelateTableNull())details[i].RelateTable=drow[i].RelateTable;
					if(!drow[i].IsRelationNull())details[i].Relation=drow[i].Relation;
					if(!drow[i].IsKeyFieldNull())details[i].KeyField=drow[i].KeyField;
					if(!drow[i].IsModeNull())details[i].Mode=drow[i].Mode;
				}
			}
		}
		#region IExchangerEntity 成员
		/// <summary>
		/// 从数据库获得数据并加载到数据快包中
		/// </summary>
		/// <param name="context"></param>
		public void GenerateElement(Context context)
		{
			// Reads the master table's schema only to learn the key column's type, so KeyValue can
			// be converted and quoted to match. An unknown column falls back to string.
			DataSet ds=new DataSet();
			IDbCommand com=context.GetCommand();
			com.CommandText="select * from "+MasterTable;
			context.db.FillSchema(com,SchemaType.Source,ds,MasterTable);
			//得到KeyField数据类型
			DataColumn c=ds.Tables[MasterTable].Columns[KeyField];
			SupportedType st;
			if(c!=null)st=new SupportedType(c.DataType);
			else
				st=SupportedType.String;
			object o=st.FromString(KeyValue);
			//读取主表信息
			string sql="select * from "+MasterTable+" where "+KeyField+" = "+context.db.DBString(o);
			sql=new Expression(sql).ToSql(context);
			com.CommandText=sql;
			// If no master row matches, nothing is written for this entity and no error is
			// recorded.
			if(context.db.Fill(com,ds,MasterTable,false)>0)
			{
				//读取名称显示
				sql="select "+DisplayField+" from "+MasterTable+" where "+KeyField+" = "+context.db.DBString(o);
				sql=new Expression(sql).ToSql(context);
				// The display is replaced with the database value, and it becomes part of
				// EntityName and so of the folder name.
				display=context.ExecuteScalar(sql).ToString();
				//读取详细表
				for(int i=0;i<details.Length;i++)
				{
					o=st.FromString(KeyValue);
					// Without RelateTable, rows are filtered on ForeignKey alone. With it, the
					// Relation condition joins the two tables and only detail columns are
					// selected.
					if(details[i].RelateTable=="")
						sql="select * from "+details[i].DetailTable+" where "+details[i].ForeignKey+" = "+context.db.DBString(o);
					else
						sql="select "+details[i].DetailTable+".* from "+details[i].DetailTable+","+details[i].RelateTable+" where ("+details[i].Relation+") and "+details[i].ForeignKey+" = "+context.db.DBString(o);
					sql=new Expression(sql).ToSql(context);
					com.CommandText=sql;
					context.db.Fill(com,ds,details[i].DetailTable,true);
				}
				// Extension point for subclasses, run before the DataSet is saved.
				PutAddtional(ds,context);
				PutEntityToBag(this,ds);
			}
		}

		/// <summary>
		/// 将从数据库获得的数据显示的附加信息补充到数据集中的相应表结构中。
		/// </summary>
		/// <param name="ds"></param>
		/// <param name="context"></param>
		protected virtual void PutAddtional(DataSet ds,Context context)
		{
		}
		/// <summary>
		/// 将数据快包中获得的数据转化成数据库相应表中的数据。
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		/// <param name="context"></param>
		protected virtual void GetAddtional(DataSet source, DataSet target, Context context)
		{
		}
		/// <summary>
		/// 将数据集存储到数据快包中
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="ds"></param>
		public virtual void PutEntityToBag(IExchangerEntity entity,DataSet ds)
		{
			// Main.xml is per entity. Schema.xml sits one level up, shared by every entity of the
			// same config, and only the first one written creates it.
			string path=exchange.ElementPath(entity);
			if(!Directory.Exists(path))
				Directory.CreateDirectory(path);
			ds.WriteXml(path+"\\Main.xml");
			if(!File.Exists(path+"\\..\\Schema.xml"))
				ds.WriteXmlSchema(path+"\\..\\Schema.xml");
		}
		/// <summary>
		/// 从数据快包中读取数据
		/// </summary>
		/// <param name="entity"></param>
		/// <param name="ds"></param>
		public virtual void GetElementFromBag(IExchangerEntity entity,DataSet ds)
		{
			// Reading the schema first makes Main.xml load with the generated column types.
			string path=exchange.ElementPath(entity);
			ds.ReadXmlSchema(path+"\\..\\Schema.xml");
			ds.ReadXml(path+"\\Main.xml");
		}

		/// <summary>
		/// 将拥有操作权限的数据项目提取出来。
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public Fetch.Common.NameValueCollection List(Context context)
		{
			// Distinct key and display pairs ordered by display, each returned as
			// NameValue(display, key).
			Fetch.Common.NameValueCollection c=new Fetch.Common.NameValueCollection();
			string sql="select distinct "+this.KeyField+" ,"+this.DisplayField+" from "+this.MasterTable+" order by 2";
			Expression exp=new Expression(sql);
			sql=exp.ToSql(context);
			context.ExecuteReader(sql);
			while(context.Reader.Read())
			{
				NameValue nv=new NameValue(context.Reader.GetValue(1).ToString(), context.Reader.GetValue(0).ToString());
				c.Add(nv);
			}
			context.Reader.Close();
			return c;
		}
		/// <summary>
		/// 得到这个数据项目相应的定义名称
		/// </summary>
		public string ConfigName
		{
			get
			{
				return Name;
			}
		}
		/// <summary>
		/// 得到这个数据项名称的显示
		/// </summary>
		public string EntityName
		{
			get
			{
				// This is the folder name. At accept time it is built from the entity-list
				// Display, so the folder is found only if that equals the DisplayField value read
				// during Generate.
				return display+"("+KeyValue+")";
			}
		}
		/// <summary>
		/// 得到这个数据项目的显示
		/// </summary>
		public string Display
		{
			get
			{
				return display;
			}
		}

		/// <summary>
		/// 接收一个数据项目，实际处理在GetElementFromBag
		/// </summary>
		/// <param name="context"></param>
		public void AcceptElement(Context context)
		{
			// Runs inside the transaction Exchange.Accept opens for non-system classes. The master
			// row is deleted by key, then bag rows are copied into a cloned DataSet via ItemArray,
			// which makes them Added rows, so Update inserts them.
			DataSet ds=new DataSet();
			GetElementFromBag(this,ds);
			DataSet changes=new DataSet();
			//得到KeyField数据类型
			DataColumn c=ds.Tables[MasterTable].Columns[KeyField];
			SupportedType st;
			if(c!=null)st=new SupportedType(c.DataType);
			else
				st=SupportedType.String;
			object o=st.FromString(KeyValue);
			//先删除原有的资料
			string sql=context.db.DeleteStatment(MasterTable,"","",KeyField+" = "+context.db.DBString(o));
			sql=new Expression(sql).ToSql(context);
			context.ExecuteNonQuery(sql);
			//复制数据结构
			changes=ds.Clone();
			//复制主表数据
			foreach(DataRow dr in ds.Tables[MasterTable].Rows) changes.Tables[MasterTable].Rows.Add(dr.ItemArray);
			//复制详细表数据
			for(int j=0;j<details.Length;j++)
				foreach(DataRow dr in ds.Tables[details[j].DetailTable].Rows) changes.Tables[details[j].DetailTable].Rows.Add(dr.ItemArray);
			// Lets subclasses adjust the rows to insert, with the bag data as the source.
			GetAddtional(ds,changes,context);
			//存储主表数据
			context.db.Update(context.Connection,changes.Tables[MasterTable],context.Transaction);
			//为详细表清除数据
			for(int j=0;j<details.Length;j++)
			{
				// Each detail table is cleared by foreign key, through RelateTable when set, just
				// before its rows are inserted.
				sql=context.db.DeleteStatment(details[j].DetailTable,details[j].RelateTable,details[j].Relation,details[j].ForeignKey+" = "+context.db.DBString(o));
				sql=new Expression(sql).ToSql(context);
				context.ExecuteNonQuery(sql);
				//存储详细表数据
				context.db.Update(context.Connection,changes.Tables[details[j].DetailTable],context.Transaction);
			}
			// Passes the whole changes set, which includes any table in the bag schema that is
			// neither the master nor a listed detail.
			context.db.Update(context.Connection,changes,context.Transaction);
		}
		#endregion
	}
}
