using System;
using System.Reflection;
using System.IO;
using System.Xml;
using System.DirectoryServices;

namespace RENRITIA.Util
{
	public class VdirUtil
	{
		private const uint ANONYMOUS = 1;	//See ADSI Programmer's Reference,
											//look for IIS Flags
		private const int ERROR_FILE_EXISTS = unchecked((int)0x800700B7);

		public static string GetAssemblyLocationDir()
		{
			string fileName = Assembly.GetExecutingAssembly().Location;
			// This strips the file name. A path without a backslash gives -1, and Substring then
			// throws.
			int pathBreakIndex = fileName.LastIndexOf("\\");
            fileName = fileName.Substring(0, pathBreakIndex);
			return fileName;
		}
        public static string GetAspnetIsapiPath()
		{
            // Get the System directory. On a pristine Windows2003 server, this would be
            // C:\WINDOWS\system32. In the case of Windows2003 server the last "system32"
            // directory part needs to be replaced by "Microsoft.NET\Framework\v1.0.3705"
            // so that the final returned filename is "C:\Windows\Microsoft.NET\Framework\v1.0.3705\aspnet_isapi.dll"
			string fileName = Environment.SystemDirectory;
			int pathBreakIndex = fileName.LastIndexOf("\\");
            fileName = fileName.Substring(0, pathBreakIndex);
            fileName += @"\Microsoft.NET\Framework\v1.0.3705\aspnet_isapi.dll";
			return fileName;
		}
		
		public static void CreateOrDeleteApps(string curPath, string inputFile, bool create)
		{
			XmlTextReader xtr =
                new XmlTextReader(curPath + @"\" + inputFile);
			// Disabling the resolver stops the reader from fetching any external DTD or entity
			// referenced by the input file.
			xtr.XmlResolver = null;
			try
			{
				xtr.Read();
				// The first Read moves onto the first node, so the root element must be "vdirs" or
				// this throws.
				xtr.ReadStartElement("vdirs");
				// The loop ends at the first content node that is not a "vdir" element. Each vdir must
				// hold name, parent and path in exactly that order, or ReadStartElement throws.
				while (xtr.IsStartElement("vdir"))
				{
					xtr.ReadStartElement("vdir");  //<vdir>
					//Name of the virtual directory
					xtr.ReadStartElement("name");     //<name>
					string vdirName = xtr.ReadString();
					xtr.ReadEndElement();             //</name>

					//Name of the parent of this virtual directory
					xtr.ReadStartElement("parent");   //<parent> 
					string vdirParentName = xtr.ReadString();
					xtr.ReadEndElement();             //</parent>

					//Relative to this class's location, the physical path of the lib/code folder
					xtr.ReadStartElement("path");     //<path>
					string vdirPath = xtr.ReadString();          //path (relative to this class's location)
					xtr.ReadEndElement();             //</path>

					// The path is joined to curPath, so curPath "C:\app" with path "lib" gives
					// "C:\app\lib".
					if (create)
	                    CreateApplication(vdirName, vdirParentName, curPath + @"\" + vdirPath);
					else
						if (vdirParentName == "")  //only delete top-level applications
							DeleteApplication(vdirName);
					xtr.ReadEndElement();        //</vdir>
				}
				xtr.ReadEndElement();        //</vdirs>
			}
			finally
			{
				xtr.Close();
			}
		}

		public static void DeleteApplication(string appName)
		{
			try
                {
                    // This always targets the root of site 1 on the local server.
                    DirectoryEntry w3svc = new DirectoryEntry("IIS://localhost/W3SVC/1/Root");
                    DirectoryEntry child = w3svc.Children.Find(appName, "IIsWebVirtualDir");
                    w3svc.Children.Remove(child);
                    w3svc.CommitChanges();
                    Console.WriteLine("Deleted application: {0}", appName);
                }
			catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
        }	

        public static void CreateScriptMapEntry(string appName, string extension, string isapi, bool checkIfFileExists)
        {
            try
            {
                DirectoryEntry w3svc = new DirectoryEntry("IIS://localhost/W3SVC/1/Root");
                DirectoryEntry child = w3svc.Children.Find(appName, "IIsWebVirtualDir");
                String script_entry = String.Format("{0},{1},{2},GET, HEAD, POST",
                    extension, 
                    isapi, 
                    checkIfFileExists ? 5 : 1);	//5ローカルファイル存在の確認
                // The entry is added after the mappings the application has or inherits.
                child.Properties["ScriptMaps"].Add(script_entry);
                child.CommitChanges();
                w3svc.CommitChanges();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        public static void CreateApplication(string appName, string parentName, string appPath)
		{
            String pathString = "IIS://localhost/W3SVC/1/Root";

			if (parentName != "")
				pathString = pathString + "/" + parentName;

			DirectoryEntry W3SVC = new DirectoryEntry(pathString);
			// Only ERROR_FILE_EXISTS is tolerated, so rerunning setup skips existing applications.
			// Any other COM error propagates to the caller.
			try
			{
                DirectoryEntry child = W3SVC.Children.Add(appName, "IIsWebVirtualDir");
				// AppCreate with true makes the virtual directory an in-process application before
				// its properties are set.
				child.Invoke("AppCreate", true);

                child.Properties["AccessRead"][0] = true;
                child.Properties["AccessExecute"][0] = false;
                child.Properties["AccessScript"][0] = true;
                child.Properties["AppFriendlyName"][0] = appName;
                child.Properties["Path"][0] = appPath;

				child.CommitChanges();

				// AuthFlags can be unset and read as null, which is treated as 0.
				object authflags = child.Properties["AuthFlags"].Value;
				int authFlags = authflags == null? 0: (int) authflags;

                // The anonymous bit is ORed in, keeping other methods, so 4 becomes 5. The entry
                // is written only when the bit is missing.
                if(0 == (ANONYMOUS & authFlags))
				{
					child.Properties["AuthFlags"].Value = (int)(authFlags | ANONYMOUS);
					child.CommitChanges();
				}
				W3SVC.CommitChanges();
                Console.WriteLine("Created application: {0} {1}", 
                    appName, (parentName != "")? "under " + parentName:"");
			}
            catch (System.Runtime.InteropServices.COMException ce)
			{
				//We care about only ERROR_FILE_EXISTS (as of now), otherwise throw
				if (ce.ErrorCode == ERROR_FILE_EXISTS) 
					Console.WriteLine(ce.Message);
				else
					throw;
			}
		}
	}
}
