/*
 * Keeps one process-wide set of user options and stores it as XML in the user's roaming
 * application-data folder. The field initializer creates the single instance, and the static
 * constructor then loads it once. Load reads each known element that is present, or writes a file
 * with the current values when none exists. It sets the initialized flag first, so later calls
 * return at once. Save rebuilds the whole document from the fields and overwrites the file.
 */
using System;
using System.Xml;
using System.IO;

namespace Telrarex.Common
{
	internal class UserOptions
	{
		private static UserOptions	s_instance = new UserOptions();

		private bool					m_initialized = false;
		private int						m_version = 0;
		private string					m_userProfilePath = UserProfile.DefaultPath;
		private bool					m_applyToAllDrawings = false;
		private bool					m_addStylesImmediately = false;
		private bool					m_saveProxyGraphics = false;
		
		public static UserOptions Instance
		{
			get {return s_instance;}
		}

		/// <summary>
		/// Runs after the field initializer, so s_instance already exists here; any failure is
		/// swallowed and the built-in defaults stay in effect.
		/// </summary>
		static UserOptions()
		{
			try
			{
				s_instance.Load();
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// Computed on every read from the roaming application-data folder, so Load and Save both
		/// resolve the same per-user file.
		/// </summary>
		public static string DefaultPath
		{
			get
			{
				string dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\SPDS Extension";
				string filepath = dir + "\\Options.xml"; 
				
				return filepath;
			}
		}

		#region PROPERTIES

			public int Version
			{
				get { return m_version; }
				set { m_version = value; }
			}

			public string UserProfilePath
			{
				get { return m_userProfilePath; }
				set { m_userProfilePath = value; }
			}

			public bool ApplyToAllDrawings
			{
				get { return m_applyToAllDrawings; }
				set { m_applyToAllDrawings = value; }
			}

			public bool AddStylesImmediately
			{
				get { return m_addStylesImmediately; }
				set { m_addStylesImmediately = value; }
			}
			public bool SaveProxyGraphics
			{
				get { return m_saveProxyGraphics; }
				set { m_saveProxyGraphics = value; }
			}
		#endregion
		
		#region METHODS

			public void Load()
			{
				if(m_initialized)
					return;
				

				try
				{
					// Set before any I/O, so a failed or partial load is never retried. An
					// exception on one element, such as a Boolean.Parse failure, leaves that
					// option and every later one at its previous value.
					m_initialized = true;
				
					if(!File.Exists(DefaultPath))
					{
						// On the first run the defaults are written, so the file exists from then
						// on.
						this.Save();
						return;
					}
								
					XmlDocument doc = new XmlDocument();
					// With no resolver, external resources that the file refers to, such as a DTD,
					// are not fetched while loading.
					doc.XmlResolver = null;
					doc.Load(DefaultPath);

					// Some old installations did not have this XML declaration node
					try
					{
						if(!(doc.FirstChild is XmlDeclaration))
						{
							XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
							doc.InsertBefore(decl, doc.FirstChild);
							doc.Save(DefaultPath);
						}
					}
					catch(Exception) {}

					XmlElement root = doc.DocumentElement;
				
					XmlNode node;

					node = root.SelectSingleNode("UserProfilePath");
					if(node != null)
						this.UserProfilePath = node.InnerText;
				
					node = root.SelectSingleNode("ApplyToAllDrawings");
					// Save writes bool.ToString(), which gives True or False, and Boolean.Parse
					// accepts either regardless of case.
					if(node != null)
						this.ApplyToAllDrawings = Boolean.Parse(node.InnerText);

					node = root.SelectSingleNode("AddStylesImmediately");
					if(node != null)
						this.AddStylesImmediately = Boolean.Parse(node.InnerText);

					node = root.SelectSingleNode("SaveProxyGraphics");
					if(node != null)
						this.SaveProxyGraphics = Boolean.Parse(node.InnerText);
				}
				catch(Exception) {}
			}

			public void Save()
			{
				try
				{
					XmlDocument doc = new XmlDocument();

					XmlDeclaration decl = doc.CreateXmlDeclaration("1.0", "utf-8", null);
					doc.AppendChild(decl);

					XmlElement root = doc.CreateElement("Options");
					doc.AppendChild(root);

					root.SetAttribute("version", m_version.ToString());

					XmlElement element = doc.CreateElement("UserProfilePath");
					element.InnerText = this.UserProfilePath;
					root.AppendChild(element);
				
					element = doc.CreateElement("ApplyToAllDrawings");
					element.InnerText = this.ApplyToAllDrawings.ToString();
					root.AppendChild(element);

					element = doc.CreateElement("AddStylesImmediately");
					element.InnerText = this.AddStylesImmediately.ToString();
					root.AppendChild(element);
										
					element = doc.CreateElement("SaveProxyGraphics");
					element.InnerText = this.SaveProxyGraphics.ToString();
					root.AppendChild(element);

					//Ensure that directory path exists
					ForceDirExists(DefaultPath);
			
					doc.Save(DefaultPath);
				}
				catch(Exception) {}
			}

			/// <summary>
			/// Directory.CreateDirectory also creates every missing parent, so the whole folder
			/// chain of the file path exists before doc.Save writes to it.
			/// </summary>
			private void ForceDirExists(string fileName)
			{
				string dirPath = Path.GetDirectoryName(fileName);

				if(!Directory.Exists(dirPath))
					Directory.CreateDirectory(dirPath);
			}

		#endregion

	}
}
