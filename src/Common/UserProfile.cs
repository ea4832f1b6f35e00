/*
 * Writes the styles flagged as coming from the user profile out of a StyleManager into an XML
 * file, and reads them back. Save writes a UserProfile root element with a version attribute and
 * passes each flagged style to a StyleSerializer. Load can first clear the manager's
 * non-predefined styles, then reads each child element with the same serializer, flags every
 * resulting Style as from the user profile and adds it to the manager, and skips any other
 * element. The path variants use either a fixed file under the roaming application-data folder or
 * the path kept in user options.
 */
using System;
using System.IO;
using System.Xml;
using Telrarex.Styles;

namespace Telrarex.Common
{
    [Serializable]
    class UserProfile
    {
        /// <summary>
        /// Save and Load share this serializer, so elements are written and read in the same
        /// format.
        /// </summary>
        [NonSerialized()] StyleSerializer m_serializer = new StyleSerializer();
        [NonSerialized()] static UserProfile s_default = new UserProfile();
        string m_strFolder = null; // optional, when set use its value for Folder property
        /// <summary>
        /// Save writes this value as the root's version attribute; Load does not read it back.
        /// </summary>
        int m_version;

        //--------------------------------------------------
        // Implementation

        public static UserProfile Default
        {
            get { return s_default; }
        }

        public static string DefaultPath
        {
            get
            {
                // The default path and the Folder fallback use the same subfolder of the current
                // user's roaming application-data folder.
                string initialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
                                          + @"\SPDS Extension";
                string fileName = initialDirectory + "\\UserProfile.xml";
                return fileName;
            }
        }

        public static string CurrentPath
        {
            get { return UserOptions.Instance.UserProfilePath; }
        }

        public string Folder
        {
            get
            {
                // A null value means no folder was set, so the default folder is built anew on
                // each read instead of being stored.
                if (m_strFolder == null)
                {
                    return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\SPDS Extension";
                }
                return m_strFolder;
            }
            set
            {
                m_strFolder = value;
            }
        }

        internal void SaveByCurrentPath(StyleManager manager)
        {
            string fileName = CurrentPath;
            Save(manager, fileName);
        }

        internal void SaveByDefaultPath(StyleManager manager)
        {
            string fileName = DefaultPath;
            Save(manager, fileName);
        }

        internal void Save(StyleManager manager, string fileName)
        {
            // FileMode.Create needs the directory to exist, so it is created first; an existing
            // file is truncated and overwritten.
            ForceDirExists(fileName);
            using (FileStream fs = new FileStream(fileName, FileMode.Create))
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                using (XmlWriter writer = XmlWriter.Create(fs, settings))
                {
                    writer.WriteStartDocument();
                    writer.WriteStartElement("UserProfile");
                    writer.WriteAttributeString("version", m_version.ToString());

                    foreach (Style style in manager)
                    {
                        // Only styles flagged as from the user profile are written, and every
                        // other style is left out of the file.
                        if (style.FromUserProfile)
                        {
                            m_serializer.Serialize(writer, style);
                        }
                    }

                    writer.WriteEndElement();
                    writer.WriteEndDocument();
                }
            }
        }

        internal bool LoadByCurrentPath(StyleManager manager)
        {
            string fileName = CurrentPath;
            // A missing file returns false and leaves the manager untouched.
            if (!File.Exists(fileName))
            {
                return false;
            }
            Load(manager, fileName, LoadFlags.ClearContent);
            return true;
        }

        internal bool LoadByDefaultPath(StyleManager manager)
        {
            string fileName = DefaultPath;
            if (!File.Exists(fileName))
            {
                return false;
            }
            Load(manager, fileName, LoadFlags.ClearContent);
            return true;
        }

        /// <summary>
        /// ClearContent is the only flag, and any other value skips the clearing step so the file's
        /// styles are added on top of the manager's current ones.
        /// </summary>
        public enum LoadFlags
        {
            ClearContent = 1,
        }
        internal bool Load(StyleManager manager, string fileName, LoadFlags flags)
        {
            try
            {
                // Clearing happens before the file is opened, so if the file later fails to open
                // or parse, the manager is left without its non-predefined styles.
                if (flags == LoadFlags.ClearContent)
                {
                    manager.ClearNonPredefined();
                }

                using (FileStream fs = new FileStream(fileName, FileMode.Open))
                {
                    using (XmlReader reader = XmlReader.Create(fs))
                    {
                        XmlNodeType nodeType = reader.MoveToContent();
                        if (nodeType == XmlNodeType.Element && reader.Name == "UserProfile")
                        {
                            // On an empty <UserProfile/> element, ReadStartElement moves past it
                            // without going deeper, so the child loop runs only when the depth
                            // increased.
                            int oldDepth = reader.Depth;
                            reader.ReadStartElement(); 
                            if (reader.Depth > oldDepth)
                            {
                                while (true)
                                {
                                    // MoveToContent skips whitespace and comments, and the loop
                                    // ends at the first node that is not an element, normally the
                                    // closing UserProfile tag.
                                    nodeType = reader.MoveToContent();
                                    if (nodeType != XmlNodeType.Element)
                                        break;

                                    int childOldDepth = reader.Depth;
                                    // When the serializer returns anything other than a Style, the
                                    // reader is moved past the rest of that element so the next
                                    // pass starts on a sibling.
                                    Object obj = m_serializer.Deserialize(reader);
                                    if (obj is Style)
                                    {
                                        Style style = obj as Style;
                                        style.FromUserProfile = true;
                                        manager.Add(style, true);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            bool success = false;
                                            if (reader.MoveToElement())
                                            {
                                                reader.Skip();
                                                success = true;
                                            }

                                            //for some reason we wasn't able to
                                            //skip this element (because of unknown bug which has appeared after update)
                                            //we should try to skip all tags inside.
                                            while (reader.Depth > childOldDepth)
                                            {
                                                // Each Skip leaves one subtree, repeating until the
                                                // reader is back at the child's starting depth.
                                                reader.Skip();
                                                success = true;
                                            }

                                            // If neither kind of skip moved the reader, the loop
                                            // stops instead of reading the same node again and
                                            // again.
                                            if(!success)
                                                break;

                                        }
                                        catch (Exception er)
                                        {
                                            // Any error while skipping ends the child loop, and
                                            // the styles already added stay in the manager.
                                            string message = er.Message;
                                            break;
                                        }
                                    }
                                }
                            }
                            // Reads the closing UserProfile tag when the loop stopped on it.
                            if (reader.NodeType == XmlNodeType.EndElement)
                            {
                                reader.ReadEndElement();
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception)
            {
                // Any I/O, XML or serializer exception returns false, and styles added before the
                // failure are kept.
                return false;
            }
        }

        //--------------------------------------------
        // Helper
        private void ForceDirExists(string fileName)
        {
            string directory = Path.GetDirectoryName(fileName);
            if (!Directory.Exists(directory))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(directory);
            }
        }
    }
}
