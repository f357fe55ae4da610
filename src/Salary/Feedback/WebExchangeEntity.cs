/*
 * Moves one web file between the application root and an exchange package. List walks the root and
 * its subfolders, collecting files with the listed extensions as paths relative to the root.
 * GenerateElement copies root\<entityName> to the path Exchange.ElementPath gives. AcceptElement
 * checks that the path stays under the root before copying the packaged file back. Missing source
 * files are skipped, and missing target directories are created.
 */
using Fetch.Common;
using Salary.Common;
using Salary.Common.Context;
using System;
using System.IO;
using Salary.SystemFramework;

namespace Salary.Feedback
{
	public class WebExchangeEntity : IExchangerEntity
	{
		public string Name;
		public string entityName;
		public Exchange exchange;
		string webPath;
		public WebExchangeEntity(Exchange _exchange, string name, string keyValue,string Display)
		{
			exchange = _exchange;
			Name = name;
			entityName = keyValue;	
			// Only one trailing backslash is removed, so root and entity are joined with exactly
			// one: "C:\app\" plus "js\a.js" gives "C:\app\js\a.js".
			if(ApplicationConfiguration.AppRoot.EndsWith("\\"))
				webPath = ApplicationConfiguration.AppRoot.Substring(0,ApplicationConfiguration.AppRoot.Length -1);
			else
				webPath = ApplicationConfiguration.AppRoot;
		}

		public Fetch.Common.NameValueCollection List(Context context) 
		{
			string[] patterns = {
					"*.aspx",
					"*.ascx",
					"*.js",
					"*.xsd",
					"*.config",
					"*.css",
					"*.ocx",
					"*.cab",
					"*.htc",
					"*.htm","*.html",
					"*.inc",
					"*.bmp",
					"*.vbs",
					"*.xslt",
					"*.inf",
					"*.gif","*.GIF",
					"*.png","*.PNG",
					"*.ico",
					"*.JPG","*.jpg"
					};
			Fetch.Common.NameValueCollection nvc = new Fetch.Common.NameValueCollection();
			AddFolder(webPath, patterns, nvc);
			return nvc;
		}

		public void AddFolder(string path,string[] patterns,Fetch.Common.NameValueCollection nvc)
		{
			// The walk is depth-first: files of this folder come first, then each subfolder in
			// turn.
			string[] dirs = Directory.GetDirectories(path);
			System.Collections.Specialized.StringCollection listed = new System.Collections.Specialized.StringCollection();
			for(int i=0;i<patterns.Length;i++)
			{
				string[] files = Directory.GetFiles(path,patterns[i]);
				foreach(string file in files)
				{
					// A file that matches more than one pattern, such as *.gif and *.GIF on a
					// case-insensitive file system, is listed once.
					if(listed.Contains(file))
						continue;
					listed.Add(file);
					// Stripping the root prefix leaves the relative path used as entityName, so
					// "C:\app\css\site.css" becomes "css\site.css".
					string entityname = file.Replace(webPath + @"\","");
					Fetch.Common.NameValue nv = new Fetch.Common.NameValue(entityname,entityname);
					nvc.Add(nv);			
				}
			}
			foreach(string dir in dirs)
				AddFolder(dir,patterns,nvc);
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
			string path = webPath +@"\" + entityName;
			PutEntityToBag(this, path);
		}

		
		public void PutEntityToBag(IExchangerEntity entity,string path) 
		{
			string element = exchange.ElementPath(entity);
			string dir = System.IO.Path.GetDirectoryName(element);
			if(!System.IO.Directory.Exists(dir))
				System.IO.Directory.CreateDirectory(dir);
			if(System.IO.File.Exists(path)) 
			{
				// Clearing attributes on an existing target lets Copy overwrite a read-only file.
				if(System.IO.File.Exists(element))
					System.IO.File.SetAttributes(element, FileAttributes.Normal);
				System.IO.File.Copy(path, element, true);
			}
		}

		public void AcceptElement(Salary.Common.Context.Context context) 
		{
			string path = webPath +@"\" + entityName;
			EnsureUnderFolder(webPath, path);
			GetElementFromBag(this, path);
		}

		private void EnsureUnderFolder(string basePath, string path)
		{
			// The appended backslash stops a sibling folder whose name starts with the root's name
			// from passing the prefix check.
			string root = Path.GetFullPath(basePath + @"\");
			string full = Path.GetFullPath(path);
			if(!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
				throw new ArgumentException("Entity path is outside of the application folder: " + entityName);
		}
		public void GetElementFromBag(IExchangerEntity entity,string path) 
		{
			string element = exchange.ElementPath(entity);
			string dir = System.IO.Path.GetDirectoryName(path);
			if(!System.IO.Directory.Exists(dir))
				System.IO.Directory.CreateDirectory(dir);
			if(System.IO.File.Exists(element)) 
			{
				if(System.IO.File.Exists(path))
					System.IO.File.SetAttributes(path, FileAttributes.Normal);		
				System.IO.File.Copy(element, path, true);
			}
		}
	}
}
