using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace Ralsalia.Common.SerializedObjects
{
	/// <remarks/>
	[GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
	[Serializable()]
	[DesignerCategoryAttribute("code")]
	[DebuggerStepThrough()]
	public class UserProfile
	{
        /// <remarks/>
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string UserName { get; set; }

        /// <remarks/>
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ShellLibrary Documents { get; set; }

        /// <remarks/>
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ShellFolder Favorites { get; set; }

        /// <remarks/>
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ShellFolder Desktop { get; set; }

        /// <remarks/>
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ShellLibrary Videos { get; set; }

        /// <remarks/>
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ShellLibrary Pictures { get; set; }

        /// <remarks/>
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public ShellLibrary Music { get; set; }

        /// <remarks/>
        [XmlElementAttribute(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string SkyDrive { get; set; }

        /// <remarks/>
        [XmlElementAttribute("Certificates", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public CertificateItem[] Certificates { get; set; }

        /// <remarks/>
        [XmlElementAttribute("Wallpapers", Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public string[] Wallpapers { get; set; }

        /// <remarks/>
        [XmlAttribute()]
        public string Sid { get; set; }

        /// <remarks/>
        [XmlAttribute()]
        public bool IsLocalUser { get; set; }

        /// <remarks/>
        [XmlAttribute()]
        public string ProfileLocation { get; set; }

	    public enum ShellFolderType
	    {
	        Desktop, Favorites, Documents, Pictures, Videos, Music, SkyDrive
	    };

	    public IEnumerable<string> GetAllShellPaths()
        {
            List<string> result = new List<string>();
            SafeAdd(result, Desktop.Path);
            SafeAdd(result, Favorites.Path);
            result.AddRange(GetPaths(Documents));
            result.AddRange(GetPaths(Videos));
            result.AddRange(GetPaths(Music));
            result.AddRange(GetPaths(Pictures));
            DoNotAddSkyDrive(SkyDrive);
            return result;
	    }

        private void DoNotAddSkyDrive(string path)
        {
        }

        public IEnumerable<string> GetShellPaths(ShellFolderType folder)
        {
            switch (folder)
            {
                case ShellFolderType.Desktop:
                    return new[] { Desktop.Path };
                case ShellFolderType.Favorites:
                    return new[] { Favorites.Path };
                case ShellFolderType.Documents:
                    return GetPaths(Documents);
                case ShellFolderType.Videos:
                    return GetPaths(Videos);
                case ShellFolderType.Music:
                    return GetPaths(Music);
                case ShellFolderType.Pictures:
                    return GetPaths(Pictures);
                case ShellFolderType.SkyDrive:
                    return GetNonEmptyPath(SkyDrive);
            }
            throw new Exception(string.Format("Unexpected ShellFolderType {0}", folder));
        }

        private static string[] GetNonEmptyPath(string paths)
	    {
	        return paths != null ? new[] {paths} : new string[0];
	    }

	    private static void SafeAdd(ICollection<string> result, string path)
	    {
	        if (string.IsNullOrEmpty(path))
	        {
	            return;
	        }
	        result.Add(path);
	    }

	    private static IEnumerable<string> GetPaths(ShellLibrary library)
	    {
	        IList<string> result = new List<string>();
	        if (library.Folder == null)
	        {
	            return result;
	        }
	        foreach (ShellFolder iLibrary in library.Folder)
	        {
	            SafeAdd(result, iLibrary.Path);
	        }
	        return result;
	    }
	}
}
