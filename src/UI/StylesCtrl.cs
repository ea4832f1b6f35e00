/*
 * Hosts a style editor: a tree of styles on the left and a property control on the right, with
 * toolbars, menus and a debug popup menu that all route into the same handlers. UpdateTree
 * rebuilds the tree from StyleManager.Default through GetStyles, using the current view mode and
 * filter flags. Each style node's Tag holds a StyleChanger. SetForEdit makes one changer current
 * and binds its style to the property grid. Pending edits stay in that changer until Save, or
 * until CheckForStyleChanged2 asks whether to commit, drop or keep them. Commits persist the user
 * profile and can push the style into open AutoCAD drawings.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;

using Telrarex.Styles;
using Telrarex.Properties;
using Telrarex.Common;
using Telrarex.UI;

namespace Telrarex.UI
{
	internal class StylesCtrl : System.Windows.Forms.UserControl
	{
		#region Title constants

		/// <summary>
		/// These three strings serve as image keys in the tree's image list, and SetImage also
		/// compares them against group node text to pick group icons.
		/// </summary>
		private static readonly String PredefinedStr = Properties.Resources.PredefinedStr;
		private static readonly String UserProfileStr = Properties.Resources.UserProfileStr;
		private static readonly String DrawingStr = Properties.Resources.DrawingStr;
		/// <summary>
		/// Must match the key names given to the designer image list, because the constructor
		/// copies images out of it by these keys.
		/// </summary>
		private static readonly String FolderClosedStr = "FolderClosed";
		private static readonly String FolderOpenStr = "FolderOpen";

		/// <summary>
		/// FullTree nests class name, then style source, then style; TreeWithoutGroups nests class
		/// name, then style; FlatList puts every style at root level.
		/// </summary>
		private enum StyleTreeMode { FullTree, TreeWithoutGroups, FlatList };

		#endregion

		/// <summary>
		/// Starts as TreeWithoutGroups to match the toolbar button and menu item that the designer
		/// marks as checked.
		/// </summary>
		private StyleTreeMode m_treeMode=StyleTreeMode.TreeWithoutGroups;
		/// <summary>
		/// Holds the search text and decides which style names match it; GetStyles refreshes its
		/// MatchText on every rebuild.
		/// </summary>
		private StyleFilter m_filter=new StyleFilter();

		private bool m_demoMode;
		/// <summary>
		/// Bit set of Predefined, UserProfile and Drawing chosen by the filter buttons; zero means
		/// no filter, and GetStyles then shows all three groups.
		/// </summary>
		private StyleFlags m_filterFlags;
		/// <summary>
		/// Style to select after the next UpdateTree; UpdateTree clears it when it finishes, on
		/// both the normal and the exception path.
		/// </summary>
		private Style m_targetStyle;
		/// <summary>
		/// Changer whose style is shown in the property grid and which holds any uncommitted edits;
		/// null when nothing is being edited.
		/// </summary>
		private StyleChanger m_currentChanger;
		/// <summary>
		/// Bold copy of the tree font, applied by CheckDefault to nodes of default styles.
		/// </summary>
		private Font m_boldFont;

		#region Designer fields

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.SplitContainer splitContainer;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
		private System.Windows.Forms.ToolStripMenuItem newToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem importToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exportToolStripMenuItem;
		private System.Windows.Forms.TreeView treeView;
		private System.Windows.Forms.Panel panel_Tools;
		private System.Windows.Forms.ToolStrip toolStrip_Tree;
		private System.Windows.Forms.ToolStripButton toolStripButton_StandardOnly;
		private System.Windows.Forms.ToolStripButton toolStripButton_ShowUserStyles;
		private System.Windows.Forms.ToolStripButton toolStripButton_ShowDrawingStyles;
		private System.Windows.Forms.ToolStrip toolStrip_Common;
		private System.Windows.Forms.ToolStripButton toolStripButton_Delete;
		private System.Windows.Forms.ToolStripButton toolStripButton_ToProfile;
		private System.Windows.Forms.ToolStripButton toolStripButton_New;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.ContextMenuStrip contextMenuStrip_Debug;
		private System.Windows.Forms.ImageList imageList;
		private System.Windows.Forms.ToolStripButton toolStripButton_FullTree;
		private System.Windows.Forms.ToolStripButton toolStripButton_TreeWithoutGroups;
		private System.Windows.Forms.ToolStripButton toolStripButton_FlatList;
		private System.Windows.Forms.ToolStripMenuItem addToUserProfileToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
		private System.Windows.Forms.ToolStripButton toolStripButton_Export;
		private System.Windows.Forms.ToolStripButton toolStripButton_Import;
		private System.Windows.Forms.ToolStripTextBox toolStripTextBox_Search;
		private System.Windows.Forms.ToolStripButton toolStripButton_Search;
		private PropertyCtrl propertyCtrl;
		private System.Windows.Forms.StatusStrip statusStrip;
		private System.Windows.Forms.MenuStrip menuStrip;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem viewToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem newStyleToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem deleteStyleToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem saveStyleToUserProfileToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
		private System.Windows.Forms.ToolStripMenuItem importStylesToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exportStylesToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem4;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem menuToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem statusBarToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem5;
		private System.Windows.Forms.ToolStripMenuItem fullTreeToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem treeWithoutGroupsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem flatListToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem contentsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem6;
		private System.Windows.Forms.ToolStripMenuItem showMainMenuToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripButton toolStripButton_Help;
		private System.Windows.Forms.ToolStripMenuItem showStatusBarToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem realModeToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem demoModeToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem initDemoModeToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem updateTreeToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
		private System.Windows.Forms.ToolStripMenuItem saveUserProfileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem loadUserProfileToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem7;
		private System.Windows.Forms.ToolStripMenuItem clearNonpredefinedStylesToolStripMenuItem;
		private System.Windows.Forms.OpenFileDialog openFileDialog;
		private System.Windows.Forms.SaveFileDialog saveFileDialog;
		private System.Windows.Forms.ToolStripSeparator toolStripMenuItem8;
		private System.Windows.Forms.ToolStripMenuItem setDefaultToolStripMenuItem;

		#endregion

		#region Constructor/Dispose Methods

		/// <summary>
		/// Builds a separate image list for the tree, keyed by the title strings, so that node
		/// ImageKey values can name folder icons and the three origin icons directly. The origin
		/// icons are taken from the filter buttons' images. InitializeComponent must run first
		/// because every control used here is created there.
		/// </summary>
		public StylesCtrl()
		{
			InitializeComponent();

			if (this.DesignMode)
				return;

			//TreeView icons preparation
			ImageList imlstTreeView=new ImageList();
			imlstTreeView.Images.Add(FolderClosedStr, imageList.Images[FolderClosedStr]);
			imlstTreeView.Images.Add(FolderOpenStr, imageList.Images[FolderOpenStr]);
			imlstTreeView.Images.Add(PredefinedStr, toolStripButton_StandardOnly.Image);
			imlstTreeView.Images.Add(UserProfileStr, toolStripButton_ShowUserStyles.Image);
			imlstTreeView.Images.Add(DrawingStr, toolStripButton_ShowDrawingStyles.Image);

			// Nodes that set no key of their own fall back to the closed folder icon.
			treeView.ImageList = imlstTreeView;
			treeView.ImageKey=FolderClosedStr;
			treeView.SelectedImageKey=FolderClosedStr;

			m_boldFont = new Font(treeView.Font, FontStyle.Bold);

			// Keeps the property pane from being dragged narrower than the property control's own
			// minimum width.
			splitContainer.Panel2MinSize = propertyCtrl.MinimumSize.Width;

			// With no node selected yet, this disables the style commands and the apply buttons.
			UpdateUI();
		}

		protected override void Dispose( bool disposing )
		{
			// Only managed components are released here; the designer registered them in
			// components.
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StylesCtrl));
			this.splitContainer = new System.Windows.Forms.SplitContainer();
			this.treeView = new System.Windows.Forms.TreeView();
			this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.newToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.addToUserProfileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem8 = new System.Windows.Forms.ToolStripSeparator();
			this.setDefaultToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
			this.importToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem6 = new System.Windows.Forms.ToolStripSeparator();
			this.showMainMenuToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.showStatusBarToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.panel_Tools = new System.Windows.Forms.Panel();
			this.toolStrip_Tree = new System.Windows.Forms.ToolStrip();
			this.toolStripButton_Search = new System.Windows.Forms.ToolStripButton();
			this.toolStripTextBox_Search = new System.Windows.Forms.ToolStripTextBox();
			this.toolStripButton_StandardOnly = new System.Windows.Forms.ToolStripButton();
			this.toolStripButton_ShowUserStyles = new System.Windows.Forms.ToolStripButton();
			this.toolStripButton_ShowDrawingStyles = new System.Windows.Forms.ToolStripButton();
			this.propertyCtrl = new Telrarex.UI.PropertyCtrl();
			this.toolStrip_Common = new System.Windows.Forms.ToolStrip();
			this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripButton_New = new System.Windows.Forms.ToolStripButton();
			this.toolStripButton_Delete = new System.Windows.Forms.ToolStripButton();
			this.toolStripButton_ToProfile = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripButton_Import = new System.Windows.Forms.ToolStripButton();
			this.toolStripButton_Export = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripButton_FullTree = new System.Windows.Forms.ToolStripButton();
			this.toolStripButton_TreeWithoutGroups = new System.Windows.Forms.ToolStripButton();
			this.toolStripButton_FlatList = new System.Windows.Forms.ToolStripButton();
			this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
			this.toolStripButton_Help = new System.Windows.Forms.ToolStripButton();
			this.contextMenuStrip_Debug = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.initDemoModeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.updateTreeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.clearNonpredefinedStylesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
			this.saveUserProfileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.loadUserProfileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem7 = new System.Windows.Forms.ToolStripSeparator();
			this.realModeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.demoModeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.statusStrip = new System.Windows.Forms.StatusStrip();
			this.menuStrip = new System.Windows.Forms.MenuStrip();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.newStyleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.deleteStyleToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.saveStyleToUserProfileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
			this.importStylesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exportStylesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.viewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.menuToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.statusBarToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStripMenuItem5 = new System.Windows.Forms.ToolStripSeparator();
			this.fullTreeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.treeWithoutGroupsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.flatListToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.contentsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.splitContainer.Panel1.SuspendLayout();
			this.splitContainer.Panel2.SuspendLayout();
			this.splitContainer.SuspendLayout();
			this.contextMenuStrip.SuspendLayout();
			this.panel_Tools.SuspendLayout();
			this.toolStrip_Tree.SuspendLayout();
			this.toolStrip_Common.SuspendLayout();
			this.contextMenuStrip_Debug.SuspendLayout();
			this.menuStrip.SuspendLayout();
			this.SuspendLayout();
			// 
			// splitContainer
			// 
			resources.ApplyResources(this.splitContainer, "splitContainer");
			this.splitContainer.Name = "splitContainer";
			// 
			// splitContainer.Panel1
			// 
			this.splitContainer.Panel1.Controls.Add(this.treeView);
			this.splitContainer.Panel1.Controls.Add(this.panel_Tools);
			// 
			// splitContainer.Panel2
			// 
			this.splitContainer.Panel2.Controls.Add(this.propertyCtrl);
			// 
			// treeView
			// 
			resources.ApplyResources(this.treeView, "treeView");
			this.treeView.ContextMenuStrip = this.contextMenuStrip;
			this.treeView.HideSelection = false;
			this.treeView.ItemHeight = 18;
			this.treeView.Name = "treeView";
			this.treeView.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterCollapse);
			this.treeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterSelect);
			this.treeView.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treeView_NodeMouseClick);
			this.treeView.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterExpand);
			// 
			// contextMenuStrip
			// 
			this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.newToolStripMenuItem,
            this.deleteToolStripMenuItem,
            this.addToUserProfileToolStripMenuItem,
            this.toolStripMenuItem8,
            this.setDefaultToolStripMenuItem,
            this.toolStripMenuItem1,
            this.importToolStripMenuItem,
            this.exportToolStripMenuItem,
            this.toolStripMenuItem6,
            this.showMainMenuToolStripMenuItem,
            this.showStatusBarToolStripMenuItem});
			this.contextMenuStrip.Name = "contextMenuStrip";
			resources.ApplyResources(this.contextMenuStrip, "contextMenuStrip");
			// 
			// newToolStripMenuItem
			// 
			this.newToolStripMenuItem.Image = global::Telrarex.Properties.Resources.NewStyle;
			resources.ApplyResources(this.newToolStripMenuItem, "newToolStripMenuItem");
			this.newToolStripMenuItem.Name = "newToolStripMenuItem";
			this.newToolStripMenuItem.Click += new System.EventHandler(this.toolStripButton_New_Click);
			// 
			// deleteToolStripMenuItem
			// 
			this.deleteToolStripMenuItem.Image = global::Telrarex.Properties.Resources.DeleteStyle;
			resources.ApplyResources(this.deleteToolStripMenuItem, "deleteToolStripMenuItem");
			this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
			this.deleteToolStripMenuItem.Click += new System.EventHandler(this.toolStripButton_Delete_Click);
			// 
			// addToUserProfileToolStripMenuItem
			// 
			this.addToUserProfileToolStripMenuItem.Image = global::Telrarex.Properties.Resources.SaveStyle;
			resources.ApplyResources(this.addToUserProfileToolStripMenuItem, "addToUserProfileToolStripMenuItem");
			this.addToUserProfileToolStripMenuItem.Name = "addToUserProfileToolStripMenuItem";
			this.addToUserProfileToolStripMenuItem.Click += new System.EventHandler(this.toolStripButton_ToProfile_Click);
			// 
			// toolStripMenuItem8
			// 
			this.toolStripMenuItem8.Name = "toolStripMenuItem8";
			resources.ApplyResources(this.toolStripMenuItem8, "toolStripMenuItem8");
			// 
			// setDefaultToolStripMenuItem
			// 
			this.setDefaultToolStripMenuItem.Name = "setDefaultToolStripMenuItem";
			resources.ApplyResources(this.setDefaultToolStripMenuItem, "setDefaultToolStripMenuItem");
			this.setDefaultToolStripMenuItem.Click += new System.EventHandler(this.setDefaultToolStripMenuItem_Click);
			// 
			// toolStripMenuItem1
			// 
			this.toolStripMenuItem1.Name = "toolStripMenuItem1";
			resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
			// 
			// importToolStripMenuItem
			// 
			this.importToolStripMenuItem.Image = global::Telrarex.Properties.Resources.ImportFile;
			resources.ApplyResources(this.importToolStripMenuItem, "importToolStripMenuItem");
			this.importToolStripMenuItem.Name = "importToolStripMenuItem";
			this.importToolStripMenuItem.Click += new System.EventHandler(this.toolStripButton_Import_Click);
			// 
			// exportToolStripMenuItem
			// 
			this.exportToolStripMenuItem.Image = global::Telrarex.Properties.Resources.ExportFile;
			resources.ApplyResources(this.exportToolStripMenuItem, "exportToolStripMenuItem");
			this.exportToolStripMenuItem.Name = "exportToolStripMenuItem";
			this.exportToolStripMenuItem.Click += new System.EventHandler(this.toolStripButton_Export_Click);
			// 
			// toolStripMenuItem6
			// 
			this.toolStripMenuItem6.Name = "toolStripMenuItem6";
			resources.ApplyResources(this.toolStripMenuItem6, "toolStripMenuItem6");
			// 
			// showMainMenuToolStripMenuItem
			// 
			this.showMainMenuToolStripMenuItem.Checked = true;
			this.showMainMenuToolStripMenuItem.CheckOnClick = true;
			this.showMainMenuToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
			this.showMainMenuToolStripMenuItem.Name = "showMainMenuToolStripMenuItem";
			resources.ApplyResources(this.showMainMenuToolStripMenuItem, "showMainMenuToolStripMenuItem");
			this.showMainMenuToolStripMenuItem.CheckedChanged += new System.EventHandler(this.showMainMenuToolStripMenuItem_CheckedChanged);
			// 
			// showStatusBarToolStripMenuItem
			// 
			this.showStatusBarToolStripMenuItem.Checked = true;
			this.showStatusBarToolStripMenuItem.CheckOnClick = true;
			this.showStatusBarToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
			this.showStatusBarToolStripMenuItem.Name = "showStatusBarToolStripMenuItem";
			resources.ApplyResources(this.showStatusBarToolStripMenuItem, "showStatusBarToolStripMenuItem");
			this.showStatusBarToolStripMenuItem.Click += new System.EventHandler(this.showStatusBarToolStripMenuItem_Click);
			// 
			// panel_Tools
			// 
			resources.ApplyResources(this.panel_Tools, "panel_Tools");
			this.panel_Tools.Controls.Add(this.toolStrip_Tree);
			this.panel_Tools.Name = "panel_Tools";
			// 
			// toolStrip_Tree
			// 
			this.toolStrip_Tree.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolStrip_Tree.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButton_Search,
            this.toolStripTextBox_Search,
            this.toolStripButton_StandardOnly,
            this.toolStripButton_ShowUserStyles,
            this.toolStripButton_ShowDrawingStyles});
			resources.ApplyResources(this.toolStrip_Tree, "toolStrip_Tree");
			this.toolStrip_Tree.Name = "toolStrip_Tree";
			this.toolStrip_Tree.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			// 
			// toolStripButton_Search
			// 
			this.toolStripButton_Search.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.toolStripButton_Search, "toolStripButton_Search");
			this.toolStripButton_Search.Name = "toolStripButton_Search";
			this.toolStripButton_Search.Click += new System.EventHandler(this.toolStripButton_Search_Click);
			// 
			// toolStripTextBox_Search
			// 
			this.toolStripTextBox_Search.Name = "toolStripTextBox_Search";
			resources.ApplyResources(this.toolStripTextBox_Search, "toolStripTextBox_Search");
			this.toolStripTextBox_Search.Leave += new System.EventHandler(this.toolStripTextBox_Search_Leave);
			this.toolStripTextBox_Search.KeyDown += new System.Windows.Forms.KeyEventHandler(this.toolStripTextBox_Search_KeyDown);
			this.toolStripTextBox_Search.TextChanged += new System.EventHandler(this.toolStripTextBox_Search_TextChanged);
			// 
			// toolStripButton_StandardOnly
			// 
			this.toolStripButton_StandardOnly.CheckOnClick = true;
			this.toolStripButton_StandardOnly.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.toolStripButton_StandardOnly, "toolStripButton_StandardOnly");
			this.toolStripButton_StandardOnly.Name = "toolStripButton_StandardOnly";
			this.toolStripButton_StandardOnly.Click += new System.EventHandler(this.toolStripButton_StandardOnly_Click);
			// 
			// toolStripButton_ShowUserStyles
			// 
			this.toolStripButton_ShowUserStyles.CheckOnClick = true;
			this.toolStripButton_ShowUserStyles.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.toolStripButton_ShowUserStyles, "toolStripButton_ShowUserStyles");
			this.toolStripButton_ShowUserStyles.Name = "toolStripButton_ShowUserStyles";
			this.toolStripButton_ShowUserStyles.Click += new System.EventHandler(this.toolStripButton_ShowUserStyles_Click);
			// 
			// toolStripButton_ShowDrawingStyles
			// 
			this.toolStripButton_ShowDrawingStyles.CheckOnClick = true;
			this.toolStripButton_ShowDrawingStyles.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			resources.ApplyResources(this.toolStripButton_ShowDrawingStyles, "toolStripButton_ShowDrawingStyles");
			this.toolStripButton_ShowDrawingStyles.Name = "toolStripButton_ShowDrawingStyles";
			this.toolStripButton_ShowDrawingStyles.Click += new System.EventHandler(this.toolStripButton_ShowDrawingStyles_Click);
			// 
			// propertyCtrl
			// 
			this.propertyCtrl.ApplyToAllChecked = false;
			this.propertyCtrl.ApplyToAllEnabled = true;
			this.propertyCtrl.ApplyToAllVisible = true;
			this.propertyCtrl.CancelButtonEnabled = true;
			this.propertyCtrl.ComboText = "";
			this.propertyCtrl.ContextMenuStrip = this.contextMenuStrip;
			resources.ApplyResources(this.propertyCtrl, "propertyCtrl");
			this.propertyCtrl.MinimumSize = new System.Drawing.Size(300, 100);
			this.propertyCtrl.Name = "propertyCtrl";
			this.propertyCtrl.RegenOnSave = true;
			this.propertyCtrl.SaveButtonEnabled = true;
			this.propertyCtrl.SelectedComboItem = null;
			this.propertyCtrl.ShowComboGroup = false;
			this.propertyCtrl.OnSave += new System.EventHandler(this.propertyCtrl_OnSave);
			this.propertyCtrl.OnChangeValidating += new System.ComponentModel.CancelEventHandler(this.propertyCtrl_OnChangeValidating);
			this.propertyCtrl.PropertyValueChanged += new System.Windows.Forms.PropertyValueChangedEventHandler(this.propertyCtrl_PropertyValueChanged);
			this.propertyCtrl.OnCancel += new System.EventHandler(this.propertyCtrl_OnCancel);
			// 
			// toolStrip_Common
			// 
			this.toolStrip_Common.ContextMenuStrip = this.contextMenuStrip;
			this.toolStrip_Common.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
			this.toolStrip_Common.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripSeparator1,
            this.toolStripButton_New,
            this.toolStripButton_Delete,
            this.toolStripButton_ToProfile,
            this.toolStripSeparator4,
            this.toolStripButton_Import,
            this.toolStripButton_Export,
            this.toolStripSeparator2,
            this.toolStripButton_FullTree,
            this.toolStripButton_TreeWithoutGroups,
            this.toolStripButton_FlatList,
            this.toolStripSeparator3,
            this.toolStripButton_Help});
			resources.ApplyResources(this.toolStrip_Common, "toolStrip_Common");
			this.toolStrip_Common.Name = "toolStrip_Common";
			this.toolStrip_Common.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			// 
			// toolStripSeparator1
			// 
			this.toolStripSeparator1.Name = "toolStripSeparator1";
			resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
			// 
			// toolStripButton_New
			// 
			this.toolStripButton_New.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripButton_New.Image = global::Telrarex.Properties.Resources.NewStyle;
			resources.ApplyResources(this.toolStripButton_New, "toolStripButton_New");
			this.toolStripButton_New.Name = "toolStripButton_New";
			this.toolStripButton_New.Click += new System.EventHandler(this.toolStripButton_New_Click);
			// 
			// toolStripButton_Delete
			// 
			this.toolStripButton_Delete.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripButton_Delete.Image = global::Telrarex.Properties.Resources.DeleteStyle;
			resources.ApplyResources(this.toolStripButton_Delete, "toolStripButton_Delete");
			this.toolStripButton_Delete.Name = "toolStripButton_Delete";
			this.toolStripButton_Delete.Click += new System.EventHandler(this.toolStripButton_Delete_Click);
			// 
			// toolStripButton_ToProfile
			// 
			this.toolStripButton_ToProfile.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripButton_ToProfile.Image = global::Telrarex.Properties.Resources.SaveStyle;
			resources.ApplyResources(this.toolStripButton_ToProfile, "toolStripButton_ToProfile");
			this.toolStripButton_ToProfile.Name = "toolStripButton_ToProfile";
			this.toolStripButton_ToProfile.Click += new System.EventHandler(this.toolStripButton_ToProfile_Click);
			// 
			// toolStripSeparator4
			// 
			this.toolStripSeparator4.Name = "toolStripSeparator4";
			resources.ApplyResources(this.toolStripSeparator4, "toolStripSeparator4");
			// 
			// toolStripButton_Import
			// 
			this.toolStripButton_Import.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripButton_Import.Image = global::Telrarex.Properties.Resources.ImportFile;
			resources.ApplyResources(this.toolStripButton_Import, "toolStripButton_Import");
			this.toolStripButton_Import.Name = "toolStripButton_Import";
			this.toolStripButton_Import.Click += new System.EventHandler(this.toolStripButton_Import_Click);
			// 
			// toolStripButton_Export
			// 
			this.toolStripButton_Export.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripButton_Export.Image = global::Telrarex.Properties.Resources.ExportFile;
			resources.ApplyResources(this.toolStripButton_Export, "toolStripButton_Export");
			this.toolStripButton_Export.Name = "toolStripButton_Export";
			this.toolStripButton_Export.Click += new System.EventHandler(this.toolStripButton_Export_Click);
			// 
			// toolStripSeparator2
			// 
			this.toolStripSeparator2.Name = "toolStripSeparator2";
			resources.ApplyResources(this.toolStripSeparator2, "toolStripSeparator2");
			// 
			// toolStripButton_FullTree
			// 
			this.toolStripButton_FullTree.CheckOnClick = true;
			this.toolStripButton_FullTree.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripButton_FullTree.Image = global::Telrarex.Properties.Resources.TreeA1;
			resources.ApplyResources(this.toolStripButton_FullTree, "toolStripButton_FullTree");
			this.toolStripButton_FullTree.Name = "toolStripButton_FullTree";
			this.toolStripButton_FullTree.Click += new System.EventHandler(this.toolStripButton_FullTree_Click);
			// 
			// toolStripButton_TreeWithoutGroups
			// 
			this.toolStripButton_TreeWithoutGroups.Checked = true;
			this.toolStripButton_TreeWithoutGroups.CheckOnClick = true;
			this.toolStripButton_TreeWithoutGroups.CheckState = System.Windows.Forms.CheckState.Checked;
			this.toolStripButton_TreeWithoutGroups.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripButton_TreeWithoutGroups.Image = global::Telrarex.Properties.Resources.TreeA2;
			resources.ApplyResources(this.toolStripButton_TreeWithoutGroups, "toolStripButton_TreeWithoutGroups");
			this.toolStripButton_TreeWithoutGroups.Name = "toolStripButton_TreeWithoutGroups";
			this.toolStripButton_TreeWithoutGroups.Click += new System.EventHandler(this.toolStripButton_TreeWithoutGroups_Click);
			// 
			// toolStripButton_FlatList
			// 
			this.toolStripButton_FlatList.CheckOnClick = true;
			this.toolStripButton_FlatList.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripButton_FlatList.Image = global::Telrarex.Properties.Resources.TreeAFlat;
			resources.ApplyResources(this.toolStripButton_FlatList, "toolStripButton_FlatList");
			this.toolStripButton_FlatList.Name = "toolStripButton_FlatList";
			this.toolStripButton_FlatList.Click += new System.EventHandler(this.toolStripButton_FlatList_Click);
			// 
			// toolStripSeparator3
			// 
			this.toolStripSeparator3.Name = "toolStripSeparator3";
			resources.ApplyResources(this.toolStripSeparator3, "toolStripSeparator3");
			// 
			// toolStripButton_Help
			// 
			this.toolStripButton_Help.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
			this.toolStripButton_Help.Image = global::Telrarex.Properties.Resources.Help;
			resources.ApplyResources(this.toolStripButton_Help, "toolStripButton_Help");
			this.toolStripButton_Help.Name = "toolStripButton_Help";
			this.toolStripButton_Help.Click += new System.EventHandler(this.toolStripButton_Help_Click);
			// 
			// contextMenuStrip_Debug
			// 
			this.contextMenuStrip_Debug.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.initDemoModeToolStripMenuItem,
            this.updateTreeToolStripMenuItem,
            this.clearNonpredefinedStylesToolStripMenuItem,
            this.toolStripMenuItem2,
            this.saveUserProfileToolStripMenuItem,
            this.loadUserProfileToolStripMenuItem,
            this.toolStripMenuItem7,
            this.realModeToolStripMenuItem,
            this.demoModeToolStripMenuItem});
			this.contextMenuStrip_Debug.Name = "contextMenuStrip_Debug";
			resources.ApplyResources(this.contextMenuStrip_Debug, "contextMenuStrip_Debug");
			this.contextMenuStrip_Debug.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Debug_Opening);
			// 
			// initDemoModeToolStripMenuItem
			// 
			this.initDemoModeToolStripMenuItem.Name = "initDemoModeToolStripMenuItem";
			resources.ApplyResources(this.initDemoModeToolStripMenuItem, "initDemoModeToolStripMenuItem");
			this.initDemoModeToolStripMenuItem.Click += new System.EventHandler(this.initDemoStylesToolStripMenuItem_Click);
			// 
			// updateTreeToolStripMenuItem
			// 
			this.updateTreeToolStripMenuItem.Name = "updateTreeToolStripMenuItem";
			resources.ApplyResources(this.updateTreeToolStripMenuItem, "updateTreeToolStripMenuItem");
			this.updateTreeToolStripMenuItem.Click += new System.EventHandler(this.updateTreeToolStripMenuItem_Click);
			// 
			// clearNonpredefinedStylesToolStripMenuItem
			// 
			this.clearNonpredefinedStylesToolStripMenuItem.Name = "clearNonpredefinedStylesToolStripMenuItem";
			resources.ApplyResources(this.clearNonpredefinedStylesToolStripMenuItem, "clearNonpredefinedStylesToolStripMenuItem");
			this.clearNonpredefinedStylesToolStripMenuItem.Click += new System.EventHandler(this.clearNonpredefinedStylesToolStripMenuItem_Click);
			// 
			// toolStripMenuItem2
			// 
			this.toolStripMenuItem2.Name = "toolStripMenuItem2";
			resources.ApplyResources(this.toolStripMenuItem2, "toolStripMenuItem2");
			// 
			// saveUserProfileToolStripMenuItem
			// 
			this.saveUserProfileToolStripMenuItem.Name = "saveUserProfileToolStripMenuItem";
			resources.ApplyResources(this.saveUserProfileToolStripMenuItem, "saveUserProfileToolStripMenuItem");
			this.saveUserProfileToolStripMenuItem.Click += new System.EventHandler(this.saveUserProfileToolStripMenuItem_Click);
			// 
			// loadUserProfileToolStripMenuItem
			// 
			this.loadUserProfileToolStripMenuItem.Name = "loadUserProfileToolStripMenuItem";
			resources.ApplyResources(this.loadUserProfileToolStripMenuItem, "loadUserProfileToolStripMenuItem");
			this.loadUserProfileToolStripMenuItem.Click += new System.EventHandler(this.loadUserProfileToolStripMenuItem_Click);
			// 
			// toolStripMenuItem7
			// 
			this.toolStripMenuItem7.Name = "toolStripMenuItem7";
			resources.ApplyResources(this.toolStripMenuItem7, "toolStripMenuItem7");
			// 
			// realModeToolStripMenuItem
			// 
			this.realModeToolStripMenuItem.Name = "realModeToolStripMenuItem";
			resources.ApplyResources(this.realModeToolStripMenuItem, "realModeToolStripMenuItem");
			this.realModeToolStripMenuItem.Click += new System.EventHandler(this.realModeToolStripMenuItem_Click);
			// 
			// demoModeToolStripMenuItem
			// 
			this.demoModeToolStripMenuItem.Name = "demoModeToolStripMenuItem";
			resources.ApplyResources(this.demoModeToolStripMenuItem, "demoModeToolStripMenuItem");
			this.demoModeToolStripMenuItem.Click += new System.EventHandler(this.demoModeToolStripMenuItem_Click);
			// 
			// imageList
			// 
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.Magenta;
			this.imageList.Images.SetKeyName(0, "FolderClosed");
			this.imageList.Images.SetKeyName(1, "FolderOpen");
			this.imageList.Images.SetKeyName(2, "TreeView");
			this.imageList.Images.SetKeyName(3, "Empty");
			// 
			// statusStrip
			// 
			resources.ApplyResources(this.statusStrip, "statusStrip");
			this.statusStrip.Name = "statusStrip";
			// 
			// menuStrip
			// 
			this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.viewToolStripMenuItem,
            this.helpToolStripMenuItem});
			resources.ApplyResources(this.menuStrip, "menuStrip");
			this.menuStrip.Name = "menuStrip";
			this.menuStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			// 
			// fileToolStripMenuItem
			// 
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.newStyleToolStripMenuItem,
            this.deleteStyleToolStripMenuItem,
            this.saveStyleToUserProfileToolStripMenuItem,
            this.toolStripMenuItem3,
            this.importStylesToolStripMenuItem,
            this.exportStylesToolStripMenuItem,
            this.toolStripMenuItem4,
            this.exitToolStripMenuItem});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			resources.ApplyResources(this.fileToolStripMenuItem, "fileToolStripMenuItem");
			// 
			// newStyleToolStripMenuItem
			// 
			this.newStyleToolStripMenuItem.Image = global::Telrarex.Properties.Resources.NewStyle;
			resources.ApplyResources(this.newStyleToolStripMenuItem, "newStyleToolStripMenuItem");
			this.newStyleToolStripMenuItem.Name = "newStyleToolStripMenuItem";
			this.newStyleToolStripMenuItem.Click += new System.EventHandler(this.toolStripButton_New_Click);
			// 
			// deleteStyleToolStripMenuItem
			// 
			this.deleteStyleToolStripMenuItem.Image = global::Telrarex.Properties.Resources.DeleteStyle;
			resources.ApplyResources(this.deleteStyleToolStripMenuItem, "deleteStyleToolStripMenuItem");
			this.deleteStyleToolStripMenuItem.Name = "deleteStyleToolStripMenuItem";
			this.deleteStyleToolStripMenuItem.Click += new System.EventHandler(this.toolStripButton_Delete_Click);
			// 
			// saveStyleToUserProfileToolStripMenuItem
			// 
			this.saveStyleToUserProfileToolStripMenuItem.Image = global::Telrarex.Properties.Resources.SaveStyle;
			resources.ApplyResources(this.saveStyleToUserProfileToolStripMenuItem, "saveStyleToUserProfileToolStripMenuItem");
			this.saveStyleToUserProfileToolStripMenuItem.Name = "saveStyleToUserProfileToolStripMenuItem";
			this.saveStyleToUserProfileToolStripMenuItem.Click += new System.EventHandler(this.toolStripButton_ToProfile_Click);
			// 
			// toolStripMenuItem3
			// 
			this.toolStripMenuItem3.Name = "toolStripMenuItem3";
			resources.ApplyResources(this.toolStripMenuItem3, "toolStripMenuItem3");
			// 
			// importStylesToolStripMenuItem
			// 
			this.importStylesToolStripMenuItem.Image = global::Telrarex.Properties.Resources.ImportFile;
			resources.ApplyResources(this.importStylesToolStripMenuItem, "importStylesToolStripMenuItem");
			this.importStylesToolStripMenuItem.Name = "importStylesToolStripMenuItem";
			this.importStylesToolStripMenuItem.Click += new System.EventHandler(this.toolStripButton_Import_Click);
			// 
			// exportStylesToolStripMenuItem
			// 
			this.exportStylesToolStripMenuItem.Image = global::Telrarex.Properties.Resources.ExportFile;
			resources.ApplyResources(this.exportStylesToolStripMenuItem, "exportStylesToolStripMenuItem");
			this.exportStylesToolStripMenuItem.Name = "exportStylesToolStripMenuItem";
			this.exportStylesToolStripMenuItem.Click += new System.EventHandler(this.toolStripButton_Export_Click);
			// 
			// toolStripMenuItem4
			// 
			this.toolStripMenuItem4.Name = "toolStripMenuItem4";
			resources.ApplyResources(this.toolStripMenuItem4, "toolStripMenuItem4");
			// 
			// exitToolStripMenuItem
			// 
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			resources.ApplyResources(this.exitToolStripMenuItem, "exitToolStripMenuItem");
			this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
			// 
			// viewToolStripMenuItem
			// 
			this.viewToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuToolStripMenuItem,
            this.statusBarToolStripMenuItem,
            this.toolStripMenuItem5,
            this.fullTreeToolStripMenuItem,
            this.treeWithoutGroupsToolStripMenuItem,
            this.flatListToolStripMenuItem});
			this.viewToolStripMenuItem.Name = "viewToolStripMenuItem";
			resources.ApplyResources(this.viewToolStripMenuItem, "viewToolStripMenuItem");
			// 
			// menuToolStripMenuItem
			// 
			this.menuToolStripMenuItem.Checked = true;
			this.menuToolStripMenuItem.CheckOnClick = true;
			this.menuToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
			this.menuToolStripMenuItem.Name = "menuToolStripMenuItem";
			resources.ApplyResources(this.menuToolStripMenuItem, "menuToolStripMenuItem");
			this.menuToolStripMenuItem.CheckedChanged += new System.EventHandler(this.menuToolStripMenuItem_CheckedChanged);
			// 
			// statusBarToolStripMenuItem
			// 
			this.statusBarToolStripMenuItem.Checked = true;
			this.statusBarToolStripMenuItem.CheckOnClick = true;
			this.statusBarToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
			this.statusBarToolStripMenuItem.Name = "statusBarToolStripMenuItem";
			resources.ApplyResources(this.statusBarToolStripMenuItem, "statusBarToolStripMenuItem");
			this.statusBarToolStripMenuItem.CheckedChanged += new System.EventHandler(this.statusBarToolStripMenuItem_CheckedChanged);
			// 
			// toolStripMenuItem5
			// 
			this.toolStripMenuItem5.Name = "toolStripMenuItem5";
			resources.ApplyResources(this.toolStripMenuItem5, "toolStripMenuItem5");
			// 
			// fullTreeToolStripMenuItem
			// 
			this.fullTreeToolStripMenuItem.Image = global::Telrarex.Properties.Resources.TreeA1;
			resources.ApplyResources(this.fullTreeToolStripMenuItem, "fullTreeToolStripMenuItem");
			this.fullTreeToolStripMenuItem.Name = "fullTreeToolStripMenuItem";
			this.fullTreeToolStripMenuItem.Click += new System.EventHandler(this.toolStripButton_FullTree_Click);
			// 
			// treeWithoutGroupsToolStripMenuItem
			// 
			this.treeWithoutGroupsToolStripMenuItem.Checked = true;
			this.treeWithoutGroupsToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
			this.treeWithoutGroupsToolStripMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
			this.treeWithoutGroupsToolStripMenuItem.Image = global::Telrarex.Properties.Resources.TreeA2;
			resources.ApplyResources(this.treeWithoutGroupsToolStripMenuItem, "treeWithoutGroupsToolStripMenuItem");
			this.treeWithoutGroupsToolStripMenuItem.Name = "treeWithoutGroupsToolStripMenuItem";
			this.treeWithoutGroupsToolStripMenuItem.Click += new System.EventHandler(this.toolStripButton_TreeWithoutGroups_Click);
			// 
			// flatListToolStripMenuItem
			// 
			this.flatListToolStripMenuItem.Image = global::Telrarex.Properties.Resources.TreeAFlat;
			resources.ApplyResources(this.flatListToolStripMenuItem, "flatListToolStripMenuItem");
			this.flatListToolStripMenuItem.Name = "flatListToolStripMenuItem";
			this.flatListToolStripMenuItem.Click += new System.EventHandler(this.toolStripButton_FlatList_Click);
			// 
			// helpToolStripMenuItem
			// 
			this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.contentsToolStripMenuItem,
            this.aboutToolStripMenuItem});
			this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
			resources.ApplyResources(this.helpToolStripMenuItem, "helpToolStripMenuItem");
			// 
			// contentsToolStripMenuItem
			// 
			this.contentsToolStripMenuItem.Image = global::Telrarex.Properties.Resources.Help;
			resources.ApplyResources(this.contentsToolStripMenuItem, "contentsToolStripMenuItem");
			this.contentsToolStripMenuItem.Name = "contentsToolStripMenuItem";
			this.contentsToolStripMenuItem.Click += new System.EventHandler(this.contentsToolStripMenuItem_Click);
			// 
			// aboutToolStripMenuItem
			// 
			this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
			resources.ApplyResources(this.aboutToolStripMenuItem, "aboutToolStripMenuItem");
			// 
			// openFileDialog
			// 
			this.openFileDialog.DefaultExt = "xml";
			resources.ApplyResources(this.openFileDialog, "openFileDialog");
			// 
			// saveFileDialog
			// 
			this.saveFileDialog.DefaultExt = "xml";
			resources.ApplyResources(this.saveFileDialog, "saveFileDialog");
			// 
			// StylesCtrl
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.statusStrip);
			this.Controls.Add(this.toolStrip_Common);
			this.Controls.Add(this.menuStrip);
			this.Controls.Add(this.splitContainer);
			this.MinimumSize = new System.Drawing.Size(395, 260);
			this.Name = "StylesCtrl";
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.StylesCtrl_KeyDown);
			this.splitContainer.Panel1.ResumeLayout(false);
			this.splitContainer.Panel2.ResumeLayout(false);
			this.splitContainer.ResumeLayout(false);
			this.contextMenuStrip.ResumeLayout(false);
			this.panel_Tools.ResumeLayout(false);
			this.panel_Tools.PerformLayout();
			this.toolStrip_Tree.ResumeLayout(false);
			this.toolStrip_Tree.PerformLayout();
			this.toolStrip_Common.ResumeLayout(false);
			this.toolStrip_Common.PerformLayout();
			this.contextMenuStrip_Debug.ResumeLayout(false);
			this.menuStrip.ResumeLayout(false);
			this.menuStrip.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Exposes the grid inside the property control; SelectedObject on it is the style being
		/// edited.
		/// </summary>
		public PropertyGrid PropertyGrid { get { return propertyCtrl.Grid; } }
		
		[Category("Design")]
		public bool ShowStatusBar
		{
			// Showing or hiding the status strip resizes the split container by the strip's
			// height, so the tree and property panes take up or give back that space.
			get { return statusStrip.Visible; }
			set 
			{
				// The guard keeps repeated sets of the same value from resizing again; for
				// example, hiding a 22-pixel strip twice grows the split container by only 22.
				if (value != statusStrip.Visible)
				{
					statusStrip.Visible=value;

					if (value)
						splitContainer.Height-=statusStrip.Height;
					else
						splitContainer.Height+=statusStrip.Height;
				}
			}
		}
	
		[Category("Design")]
		public bool ShowMenu
		{
			// Like ShowStatusBar, but the menu sits above the split container, so its Top also
			// moves by the menu height as well as its Height.
			get { return menuStrip.Visible; }
			set 
			{
				if (value != menuStrip.Visible)
				{
					menuStrip.Visible=value;

					if (value)
					{
						splitContainer.Height-=menuStrip.Height;
						splitContainer.Top+=menuStrip.Height;
					}
					else
					{
						splitContainer.Height+=menuStrip.Height;
						splitContainer.Top-=menuStrip.Height;
					}
				}
			}
		}

		#endregion

	
		#region Private Properties

		/// <summary>
		/// Setting the flag also keeps the real-mode and demo-mode debug menu checks opposite to
		/// each other.
		/// </summary>
		internal bool DemoMode { get { return m_demoMode; } set {m_demoMode=value; realModeToolStripMenuItem.Checked=!m_demoMode; demoModeToolStripMenuItem.Checked=m_demoMode; } }
		private StyleChanger CurrentStyleChanger { get { return m_currentChanger; } }
		/// <summary>
		/// Null when there is no current changer; otherwise the node the current changer is bound
		/// to.
		/// </summary>
		private TreeNode CurrentTreeNode { get { return m_currentChanger==null ? null : m_currentChanger.TreeNode; } }

		#endregion
		

		#region Control regeneration and updating

		/// <summary>
		/// Returns true only when a current changer existed and had non-hash changes that were just
		/// reset; returns false in every other case.
		/// </summary>
		public bool ResetCurrentNonHashProperties()
		{
			if (m_currentChanger==null)
				return false;
			if (m_currentChanger.HasNonHashChanges)
			{
				m_currentChanger.ResetNonHashProperties();
				return true;
			}
			return false;
		}

		/// <summary>
		/// Rebuilds the tree and tries to keep the selection. The target is m_targetStyle if a
		/// caller set it, otherwise the style of the selected node. After the rebuild, the node is
		/// found again by Id. Exceptions are swallowed, but the target is still cleared.
		/// </summary>
		public void UpdateTree()
		{
			try
			{
				// When a filter is active and it excludes user-profile styles, pending edits are
				// resolved first. If the user cancels, the user-profile group is switched on, both
				// in the flags and on its button.
				if (m_filterFlags != 0  &&  (m_filterFlags & StyleFlags.UserProfile) == 0  &&
					CheckForStyleChanged2(true) == DialogResult.Cancel)
				{
					m_filterFlags |= StyleFlags.UserProfile;
					toolStripButton_ShowUserStyles.Checked=true;
				}

				TreeNode styleNode=treeView.SelectedNode;
				if (m_targetStyle == null && styleNode != null)
					m_targetStyle = GetStyle(styleNode);
				switch (m_treeMode)
				{
					case StyleTreeMode.FullTree:
						UpdateFullTree();
						break;
					case StyleTreeMode.TreeWithoutGroups:
						UpdateTreeWithoutGroups();
						break;
					case StyleTreeMode.FlatList:
						UpdateFlatList();
						break;
				}

				// select new or previous style, when needed
				styleNode=FindNodeByStyle(m_targetStyle);
				// Selecting a node raises AfterSelect, which runs SetForEdit and UpdateUI;
				// selecting null leaves the tree with no selection.
				treeView.SelectedNode = styleNode;

				// When the target style is gone from the rebuilt tree, the grid is cleared. This
				// happens only if the target has no unsaved changes, and the current changer is
				// dropped only if its style has no changes either.
				if (styleNode == null)
					if (m_targetStyle==null || !m_targetStyle.IsChanged)
					{
						// hide property grid
						propertyCtrl.Clear();
						if (m_currentChanger!=null && !m_currentChanger.Style.IsChanged)
							m_currentChanger=null;
					}
				m_targetStyle=null;
			}
			catch (System.Exception)
			{
				m_targetStyle=null;
			}
		}

		/// <summary>
		/// Variant of CheckForStyleChanged2 with only Yes and No. Yes commits the changer, and No
		/// deletes a new style or restores an existing one. The user cannot cancel, and the tree is
		/// not rebuilt.
		/// </summary>
		public void CheckForStyleChanged(bool refreshPropertyGrid)
		{
			StyleChanger changer = CurrentStyleChanger;
			if (changer==null)
				return;
			// because property grid can be already updated with other style, we need style variable
			Style style = PropertyGrid.SelectedObject as Style;
			// The grid may already show a different style, so the prompt text is chosen from the
			// changer's style unless the grid object has the same Id.
			if (style==null || changer.Style.Id!=style.Id)
				style=changer.Style;

			if (changer.IsPropertyChanged)
			{
				string message = (style.IsNew ? Resources.StyleNewMessage : Resources.StyleChangedMessage);
				if (MessageBox.Show(message, 
					Resources.StyleConfirmChanges, 
					MessageBoxButtons.YesNo, 
					MessageBoxIcon.Question) == DialogResult.Yes)
				{
					changer.Replace();
				}
				else
				{
					if (style.IsNew)
						changer.Delete();
					else
						changer.Restore();
				}
			}
			if (refreshPropertyGrid)
				this.PropertyGrid.Refresh();
	
			UpdateUserProfileName(changer);
		}

		/// <summary>
		/// Resolves pending edits of the current changer before the selection, view or window
		/// changes. It returns OK when there is nothing pending, and otherwise the user's Yes, No
		/// or Cancel. Yes saves through Save(false), which also persists the user profile. No on a
		/// new style drops the changer and deletes the style. No on an existing style restores it.
		/// Cancel leaves the edits in place so the caller can abort.
		/// </summary>
		public DialogResult CheckForStyleChanged2(bool refreshPropertyGrid)
		{
			DialogResult result = DialogResult.OK;
			StyleChanger changer = CurrentStyleChanger;
			if (changer==null)
				return result;
			// because property grid can be already updated with other style, we need style variable
			Style style = PropertyGrid.SelectedObject as Style;
			if (style==null || changer.Style.Id!=style.Id)
				style=changer.Style;

			bool isDefaultChanged=false;
			if (changer.IsPropertyChanged)
			{
				string message = (style.IsNew ? Resources.StyleNewMessage : Resources.StyleChangedMessage);
				result = MessageBox.Show(	message, 
											Resources.StyleConfirmChanges, 
											MessageBoxButtons.YesNoCancel, 
											MessageBoxIcon.Question);
				if (result == DialogResult.Yes)
					Save(false);
				else if (result==DialogResult.No && style.IsNew)
				{
					m_currentChanger=null;
					changer.Delete();
				}
                else if (result == DialogResult.No)
                {
                    // The default flag is read before Restore resets it. A restored default flag
                    // changes which node is bold, so the tree is rebuilt below.
                    isDefaultChanged = changer.IsDefaultChanged;
                    changer.Restore();
                }
			}
			if (refreshPropertyGrid)
				PropertyGrid.Refresh();

			UpdateUserProfileName(changer);

			if (isDefaultChanged)
				UpdateTree();

			return result;
		}

		/// <summary>
		/// Copies an edited name onto the node text and onto the manager's style with the same Id.
		/// The grid is refreshed only when the name actually differs, and a changer with no node is
		/// ignored.
		/// </summary>
		private void UpdateUserProfileName(StyleChanger sc)
		{
            if (sc.TreeNode == null) {
                return;
            }

			string name = sc.Style.Name;
			if (sc.TreeNode.Text != name)
			{
				sc.TreeNode.Text=name;
				Style style = StyleManager.Default[sc.Style.Id];
				if (style != null)
					style.Name=name;
				propertyCtrl.Grid.Refresh();
			}
		}

		private void ShowError(string message)
		{
			MessageBox.Show(
				message, Resources.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		#endregion

		#region Methods operating with tree nodes

		/// <summary>
		/// Adds a root node. The style may be null for group nodes, and the node's image and bold
		/// state follow the style.
		/// </summary>
		private TreeNode Add(string text, Style style)
		{
			TreeNode node=treeView.Nodes.Add(text);
			SetStyle(node, style);
			SetImage(node);
			CheckDefault(node);
			return node;
		}

		/// <summary>
		/// Same as the root overload, but the node goes under parent; parent must not be null.
		/// </summary>
		private TreeNode Add(TreeNode parent, string text, Style style)
		{
			TreeNode node=parent.Nodes.Add(text);
			SetStyle(node, style);
			SetImage(node);
			CheckDefault(node);
			return node;
		}

		/// <summary>
		/// Wraps the style in a new changer stored in node.Tag, with a back link to the node. A
		/// null style leaves Tag null, which SetImage treats as a group node.
		/// </summary>
		private void SetStyle(TreeNode node, Style style)
		{
			if (style == null)
			{
				node.Tag=null;
				return;
			}
			// no user directly modifies predefined styles
			if (style.IsPredefined)
				style=style.Clone(false);
			StyleChanger changer = new StyleChanger(style);
			changer.TreeNode=node;
			node.Tag = changer;
		}

		/// <summary>
		/// Returns null for a null node and for nodes whose Tag is not a StyleChanger, such as
		/// group nodes.
		/// </summary>
		private Style GetStyle(TreeNode node)
		{
			return node==null ? null : ((node.Tag is StyleChanger) ? (node.Tag as StyleChanger).Style : null);
		}

		private StyleChanger GetStyleChanger(TreeNode node)
		{
			return node==null ? null : node.Tag as StyleChanger;
		}

		/// <summary>
		/// Makes changer the one being edited. Selecting the same changer does nothing. A different
		/// changer with the same Id, as after UpdateTree recreates the nodes, takes over the new
		/// node so pending edits survive the rebuild. Otherwise pending edits are resolved first.
		/// </summary>
		private void SetForEdit(StyleChanger changer)
		{
			if (changer == m_currentChanger)
				return;

			if (changer!=null && m_currentChanger!=null)
			{
				if (changer.Style.Id==m_currentChanger.Style.Id)
				{
					// unclick for example, we need update link to TreeNode in current changer
					m_currentChanger.TreeNode=changer.TreeNode;
					changer.TreeNode.Tag=m_currentChanger;
					return;
				}
			}

			// On Cancel the old node is selected again. This raises AfterSelect with the current
			// changer, which returns at once through the first check above.
			if (CheckForStyleChanged2(true) == DialogResult.Cancel)
			{
				treeView.SelectedNode=m_currentChanger.TreeNode;
				return;
			}

			if (changer!=null)
			{
				// style properties are applied in other ways if only predefined non-hash properties were changed
				changer.ResetNonHashProperties();
				PropertyGrid.SelectedObject=changer.Style;
			}
			else
				PropertyGrid.SelectedObject=null;
			m_currentChanger=changer;
		}

		/// <summary>
		/// Returns true and makes the node bold when its style is the default; otherwise it
		/// restores the tree font and returns false, and group nodes always get the tree font.
		/// </summary>
		private bool CheckDefault(TreeNode node)
		{
			Style style = GetStyle(node);
			if (style!=null && style.IsDefault)
			{
				node.NodeFont=m_boldFont;
				EnsureFullRedraw(node);
				return true;
			}
			else
			{
				node.NodeFont=treeView.Font;
				return false;
			}
		}

		private void EnsureFullRedraw(TreeNode node)
		{
			// this change in text forses redraw bold font nodes fully, otherwise bold strings perositons was not changed
			// it is needed only for flat list, other tree modes draw fine
			if (m_treeMode == StyleTreeMode.FlatList)
			{
				// Appending five underscores and then restoring the text makes the control measure
				// the node again at its bold width.
				string text=node.Text;
				node.Text += "_____";
				node.Text = text;
			}
		}

		/// <summary>
		/// Nodes with no Tag are group nodes. Those titled with one of the three origin strings get
		/// that origin icon, and the rest get an open or closed folder icon depending on whether
		/// they are expanded. Style nodes get the icon of their origin, checked in the order
		/// predefined, user profile, then drawing.
		/// </summary>
		private void SetImage(TreeNode node)
		{
			if (node.Tag == null)
			{
				if (node.Text == PredefinedStr)
				{
					node.ImageKey=node.SelectedImageKey=PredefinedStr;
				}
				else if (node.Text == UserProfileStr)
				{
					node.ImageKey=node.SelectedImageKey=UserProfileStr;
				}
				else if (node.Text == DrawingStr)
				{
					node.ImageKey=node.SelectedImageKey=DrawingStr;
				}
				// It must be folder
				else if (node.IsExpanded)
					node.ImageKey=node.SelectedImageKey=FolderOpenStr;
				else
					node.ImageKey=node.SelectedImageKey=FolderClosedStr;
			}
			else
			{
				Style st=GetStyle(node);
				
				if (st != null)
				{
					if (st.IsPredefined)
						node.SelectedImageKey=node.ImageKey=PredefinedStr;
					else if (st.FromUserProfile)
						node.SelectedImageKey=node.ImageKey=UserProfileStr;
					else
						node.SelectedImageKey=node.ImageKey=DrawingStr;
				}
				// inherit Image from parent
				else if (node.Parent != null  &&  
						 node.Parent.ImageKey != FolderOpenStr  &&  node.Parent.ImageKey != FolderClosedStr)
					node.ImageKey = node.SelectedImageKey = node.Parent.ImageKey;
			}
		}

		#endregion

		#region Demonstration version help methods

		/// <summary>
		/// Index 0 leaves the name as it is; index 3 turns "Name" into "Name(3)".
		/// </summary>
		private void AddNameIndex(Style style, int index)
		{
			if (index == 0)
				return;
			style.Name = style.Name + '(' + index.ToString() + ')';
		}

		#endregion


		/// <summary>
		/// Static, so it is shared by every instance of the control: once demo styles are added,
		/// later rebuilds in any instance read the manager directly.
		/// </summary>
		private static bool s_demoStylesAdded=false;		// at startup demo styles not added

        /// <summary>
        /// Returns the styles to show, sorted by a key of hierarchy, name and Id. Because the Id is
        /// in the key, two styles with the same name get separate entries. Each style goes into at
        /// most one origin group, tested in the order predefined, user profile, drawing. A style
        /// from a drawing that is also in the user profile counts only as a user-profile style. Any
        /// exception, including one raised by a duplicate key in Add, yields an empty list.
        /// </summary>
        private ICollection<Style> GetStyles() {

			if (DemoMode && !s_demoStylesAdded)
				return GetDemoStyles();

			// show all groups by default
            try {
                StyleFlags flags = m_filterFlags != 0 ? m_filterFlags : (StyleFlags.Drawing | StyleFlags.Predefined | StyleFlags.UserProfile);
                // The search box is read directly, so every rebuild uses its current text, whether
                // or not Enter was pressed.
                m_filter.MatchText = toolStripTextBox_Search.Text;

                SortedDictionary<string, Style> sortedStyles = new SortedDictionary<string, Style>();
                foreach (Style style in StyleManager.Default) {
                    if (!m_filter.IsMatched(style.Name)) {
                        continue;
                    }

                    if ((flags & StyleFlags.Predefined) != 0 && style.IsPredefined) {
                        // "Predefined: Name :Id"
                        string key = style.GetHierarchy() + ": " + style.Name + " :" + style.Id;
                        sortedStyles.Add(key, style);
                    } else if ((flags & StyleFlags.UserProfile) != 0 && style.FromUserProfile) {
                        // "Predefined:Name :Id"
                        string key = style.GetHierarchy() + ':' + style.Name + " :" + style.Id;
                        sortedStyles.Add(key, style);
                    } else if ((flags & StyleFlags.Drawing) != 0 && style.FromDrawing && !style.FromUserProfile) {
                        string key = style.GetHierarchy() + ':' + style.Name + " :" + style.Id;
                        sortedStyles.Add(key, style);
                    }
                }
                return sortedStyles.Values;
            } catch (Exception) {
                return new Style[0];
            }
		}

        /// <summary>
        /// Builds the style list for the demo version: predefined styles
        /// are duplicated as user profile and drawing styles.
        /// </summary>
        private ICollection<Style> GetDemoStyles() {
            try {
                bool isUserProfileLoaded = StyleManager.IsUserProfileLoaded;

                StyleFlags flags = m_filterFlags != 0 ? m_filterFlags : (StyleFlags.Drawing | StyleFlags.Predefined | StyleFlags.UserProfile);

                SortedDictionary<string, Style> sortedStyles = new SortedDictionary<string, Style>();
                foreach (Style userStyle in StyleManager.Default) {
                    if (userStyle.IsPredefined) {
                        if ((flags & StyleFlags.Predefined) != 0) {
                            // "Predefined: Name :Id"
                            string key = userStyle.GetHierarchy() + ": " + userStyle.Name + " :" + userStyle.Id;
                            sortedStyles.Add(key, userStyle);
                        }

                        int index = 0;
                        if ((flags & StyleFlags.UserProfile) != 0 && !isUserProfileLoaded) {
                            Style newStyle = userStyle.Clone();
                            this.AddNameIndex(newStyle, index++);
                            newStyle.FromUserProfile = true;
                            // "Predefined:Name :Id"
                            string key = newStyle.GetHierarchy() + ':' + newStyle.Name + " :" + newStyle.Id;
                            sortedStyles.Add(key, newStyle);

                            newStyle = userStyle.Clone();
                            this.AddNameIndex(newStyle, index++);
                            newStyle.FromUserProfile = true;
                            // "Predefined:Name :Id"
                            key = newStyle.GetHierarchy() + ':' + newStyle.Name + " :" + newStyle.Id;
                            sortedStyles.Add(key, newStyle);
                        }

                        // Drawing clones start at index 2, so their suffixes never repeat those of
                        // the user-profile clones.
                        index = 2;
                        if ((flags & StyleFlags.Drawing) != 0) {
                            Style newStyle = userStyle.Clone();
                            this.AddNameIndex(newStyle, index++);
                            newStyle.FromUserProfile = false;
                            // "Predefined:Name :Id"
                            string key = newStyle.GetHierarchy() + ':' + newStyle.Name + " :" + newStyle.Id;
                            sortedStyles.Add(key, newStyle);

                            newStyle = userStyle.Clone();
                            this.AddNameIndex(newStyle, index++);
                            newStyle.FromUserProfile = false;
                            // "Predefined:Name :Id"
                            key = newStyle.GetHierarchy() + ':' + newStyle.Name + " :" + newStyle.Id;
                            sortedStyles.Add(key, newStyle);
                        }
                    } else if (isUserProfileLoaded && userStyle.FromUserProfile &&
                        (flags & StyleFlags.UserProfile) != 0) {
                        // "Predefined:Name :Id"
                        string key = userStyle.GetHierarchy() + ':' + userStyle.Name + " :" + userStyle.Id;
                        sortedStyles.Add(key, userStyle);
                    }
                }

                foreach (Style newStyle in sortedStyles.Values) {
                    // AddIfAbsent puts the generated clones into the manager, so later rebuilds
                    // through GetStyles see them without calling this method again.
                    StyleManager.Default.AddIfAbsent(newStyle);
                }

                if (!isUserProfileLoaded) 
                {
                    this.saveUserProfileToolStripMenuItem_Click(this, System.EventArgs.Empty);
                }
                s_demoStylesAdded=true;
                return sortedStyles.Values;
            } catch (Exception) {
                return new Style[0];
            }
		}

		/// <summary>
		/// Relies on GetStyles returning styles grouped in order. A class node is added each time
		/// the localized class name changes from the previous style, and a source node under it
		/// each time the style source changes. Each style then becomes a leaf under the current
		/// source node.
		/// </summary>
		private void UpdateFullTree()
		{
			treeView.Nodes.Clear();
			m_treeMode=StyleTreeMode.FullTree;

			string localClassName=null;
			string sourceStyle=null;

			TreeNode classNameNode=null;
			TreeNode sourceNode=null;

			string localProtoName;
			foreach (Style style in GetStyles())
			{
				// the DisplayName of the source prototype of the style
				localProtoName=Style.GetLocalizedClassName(style.StyleGroupType);
				if (localClassName != localProtoName)
				{
					localClassName = localProtoName;
					classNameNode = Add(localClassName, null);
					// it makes the next group to be drawn
					sourceStyle = null;
				}
				
				if (sourceStyle != style.StyleSource)
				{
					sourceStyle = style.StyleSource;
					sourceNode = Add(classNameNode, sourceStyle, null);
				}

				Add(sourceNode, style.Name, style);
			}
		}

		/// <summary>
		/// One grouping level only: a root node for each run of styles with the same localized
		/// class name, with the styles beneath it.
		/// </summary>
		private void UpdateTreeWithoutGroups()
		{
			treeView.Nodes.Clear();
			m_treeMode=StyleTreeMode.TreeWithoutGroups;

			string localProtoName=null;
			TreeNode localNode=null;

			string localClassName;
			foreach (Style style in GetStyles())
			{
				localClassName=Style.GetLocalizedClassName(style.StyleGroupType);
				if (localProtoName != localClassName)
				{
					localProtoName = localClassName;
					localNode = Add(localProtoName, null);
				}

				Add(localNode, style.Name, style);
			}
		}

		/// <summary>
		/// Every style becomes a root node with no groups.
		/// </summary>
		private void UpdateFlatList()
		{
			treeView.Nodes.Clear();
			m_treeMode=StyleTreeMode.FlatList;

            TreeNode node;
			foreach (Style style in GetStyles())
			{
				node = Add(style.Name, style);
				
				// Sets the icon by origin, in the same order that SetImage uses for style nodes.
				if (style.IsPredefined)
					node.SelectedImageKey=node.ImageKey=PredefinedStr;
				else if (style.FromUserProfile)
					node.SelectedImageKey=node.ImageKey=UserProfileStr;
				else
					node.SelectedImageKey=node.ImageKey=DrawingStr;
			}
		}

		private TreeNode FindNodeByStyle(Style style)
		{
			if (style == null)
				return null;
			else
				return FindNodeByStyle(treeView.Nodes, style);
		}

		/// <summary>
		/// Depth-first search that compares Ids as text, not references. Nodes of predefined styles
		/// hold clones made in SetStyle, so a reference match could miss them. Returns the first
		/// match, or null.
		/// </summary>
		private TreeNode FindNodeByStyle(TreeNodeCollection nodes, Style style)
		{
			foreach (TreeNode node in nodes)
			{
				Style nodeStyle = GetStyle(node);
				if (nodeStyle != null && TempId(nodeStyle) == TempId(style))
					return node;
				
				TreeNode foundInChild = FindNodeByStyle(node.Nodes, style);
				if (foundInChild != null)
					return foundInChild;
			}

			// nothing found
			return null;
		}

        private string TempId(Style style)
        {
            return style.Id.ToString();
        }

		/// <summary>
		/// Removes the node. Unless it is a root node, it also clears the current changer and, when
		/// asked, removes ancestors left with no children, one level at a time up to the root.
		/// </summary>
		private void RemoveNode(TreeNode node, bool removeEmptyParents)
		{
			TreeNode parent = node.Parent;
			if (parent == null)
			{
				treeView.Nodes.Remove(node);
				return;
			}
			
			// forse to reload StyleGrid
			m_currentChanger=null;
			parent.Nodes.Remove(node);
			if (removeEmptyParents && parent.Nodes.Count==0)
				RemoveNode(parent, true);
		}

		/// <summary>
		/// Return any remaining style in the removing style treenode class group.
		/// First return styles on the same parent group, then the first style of a neighbour group.
		/// </summary>
		/// <param name="node"></param>
		/// <returns>Если не осталось вообще ни одного стиля, вернем null</returns>
		private Style OtherStyleInGroup(TreeNode node)
		{
			// 1. Имя класса
			//   2. Имя источника
			//     3. Сам стиль. Этот нам удаляют
			//     4. Последний оставшийся

			Style itsTurn = GetStyle(node.NextNode);
			if (itsTurn != null)
				return itsTurn;

			itsTurn = GetStyle(node.PrevNode);		// null if no child nodes
			if (itsTurn != null)
				return itsTurn;

			TreeNode groupNode = node.Parent;
			if (groupNode == null)
				return null;
			if (groupNode.NextNode != null && groupNode.NextNode.Nodes.Count != 0)
			{
				node = groupNode.NextNode.Nodes[0];
				itsTurn = GetStyle(node);
				if (itsTurn != null)
					return itsTurn;
			}
			if (groupNode.PrevNode != null && groupNode.PrevNode.Nodes.Count != 0)
			{
				node = groupNode.PrevNode.Nodes[0];
				itsTurn = GetStyle(node);
				if (itsTurn != null)
					return itsTurn;
			}

			// no any style remains
			return null;
		}

     

		/// <summary>
		/// Copies the three view buttons' checked state onto the View menu items. A checked item
		/// shows only its text and an unchecked item shows image and text.
		/// </summary>
		private void UpdateMenuTreeItems()
		{
			fullTreeToolStripMenuItem.Checked = toolStripButton_FullTree.Checked;
			SetImageVisibility(fullTreeToolStripMenuItem);
			treeWithoutGroupsToolStripMenuItem.Checked = toolStripButton_TreeWithoutGroups.Checked;
			SetImageVisibility(treeWithoutGroupsToolStripMenuItem);
			flatListToolStripMenuItem.Checked = toolStripButton_FlatList.Checked;
			SetImageVisibility(flatListToolStripMenuItem);
		}

		private void SetImageVisibility(ToolStripMenuItem item)
		{
			if (item.Checked)
				item.DisplayStyle=ToolStripItemDisplayStyle.Text;
			else
				item.DisplayStyle=ToolStripItemDisplayStyle.ImageAndText;
		}

		private void ShowHelp(Control control)
		{
            // Opens the topic for the style editor in a compiled help file found under the help
            // folder next to the running assembly.
            Help.ShowHelp(control, Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + Properties.Resources.HelpPath + "\\SPDSExtension.chm", "Html\\Style Editor.htm");
		}

		/// <summary>
		/// Applies the changes to selected style.
		/// </summary>
		/// <param name="bUpdateUI">
		/// Whether the state of the controls is refreshed after saving
		/// </param>
		private void Save(bool bUpdateUI)
		{
			try
			{
				if (m_currentChanger != null && m_currentChanger.IsPropertyChanged)
				{
					// Read before Replace, which can change the flag.
					bool bChanged = m_currentChanger.Style.IsChanged;
					Guid id = m_currentChanger.Style.Id;
					m_currentChanger.Replace();
					PropertyGrid.SelectedObject=m_currentChanger.Style;
					PropertyGrid.Refresh();
					// With Apply to all checked, a clone of the committed style is written into
					// the database of every open drawing or only the active one, depending on the
					// user option. Each document is locked while it is updated.
					if (bChanged && propertyCtrl.ApplyToAllChecked)
					{
						// only for open document
						Style style = m_currentChanger.Style.Clone(false);
						bool applyToAllDrawings = UserOptions.Instance.ApplyToAllDrawings;
						if (applyToAllDrawings)
						{
							foreach (Autodesk.AutoCAD.ApplicationServices.Document doc in Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager)
							{
								using (doc.LockDocument())
								{ 
									StyleDBManager.Instance.UpdateEntityStyle(doc.Database, id, style);
								}
							}
						}
						else
						{
							Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
							using (doc.LockDocument())
							{
								StyleDBManager.Instance.UpdateEntityStyle(doc.Database, id, style);
							}
						}
					}
				}
				
				if (bUpdateUI)
					UpdateUI();

				UserProfile.Default.SaveByCurrentPath(StyleManager.Default);
			}
			catch (Exception e)
			{
				ShowError(e.Message);
			}
		}
	
        /// <summary>
        /// Обновляет состояние потелинх элементов управления,
        /// в зависимости от состояния CurrentStyleChanger 
        /// </summary>
		private void UpdateUI()
		{
			try
			{
				StyleChanger changer = GetStyleChanger(treeView.SelectedNode);
				Style style = changer != null ? changer.Style : null;
				if (style == null)
				{
					toolStripButton_New.Enabled = newToolStripMenuItem.Enabled = newStyleToolStripMenuItem.Enabled = false;
					toolStripButton_Delete.Enabled = deleteToolStripMenuItem.Enabled = deleteStyleToolStripMenuItem.Enabled = false;
					toolStripButton_ToProfile.Enabled = addToUserProfileToolStripMenuItem.Enabled = saveStyleToUserProfileToolStripMenuItem.Enabled = false;
					setDefaultToolStripMenuItem.Enabled = false;
				}
				else
				{
					toolStripButton_New.Enabled = newToolStripMenuItem.Enabled = newStyleToolStripMenuItem.Enabled = true;
					// Мы можем его удалить
					toolStripButton_Delete.Enabled = deleteToolStripMenuItem.Enabled = deleteStyleToolStripMenuItem.Enabled = (style.FromUserProfile);
					toolStripButton_ToProfile.Enabled = addToUserProfileToolStripMenuItem.Enabled = saveStyleToUserProfileToolStripMenuItem.Enabled = 
						(!style.FromUserProfile && !style.IsPredefined) || m_currentChanger.IsPropertyChanged;
					
					// Сделать выбранный видимым по текущему классу
					setDefaultToolStripMenuItem.Enabled = !style.IsDefault;
				}

				// Кнопки применения
				if (m_currentChanger != null && m_currentChanger.IsPropertyChanged)
				{
					propertyCtrl.SaveButtonEnabled = true;
					propertyCtrl.CancelButtonEnabled = true;
					// ApplyToAll доступно только если есть изменения и стиль в документе открыт
					if (m_currentChanger.Style.FromOpenDrawing)
						propertyCtrl.ApplyToAllEnabled = true;
					else
						propertyCtrl.ApplyToAllEnabled = false;
				}
				else
				{
					propertyCtrl.SaveButtonEnabled = false;
					propertyCtrl.CancelButtonEnabled = false;
					propertyCtrl.ApplyToAllEnabled = false;
				}

				if (m_currentChanger != null)
					UpdateUserProfileName(m_currentChanger);
			}
			catch (Exception) {}
		}

		#region Toolbar and title bar event handlers

		/// <summary>
		/// Clones the selected style into a new user-profile style with a suffixed name and clears
		/// its drawing name. If pending edits are not cancelled, it adds the clone and rebuilds the
		/// tree with the clone as the target.
		/// </summary>
		private void toolStripButton_New_Click(object sender, System.EventArgs e)
		{
			try
			{
				TreeNode node = treeView.SelectedNode;
				Style style = GetStyle(node);
				if (style != null)
				{
                    Style newStyle = style.Clone();
					newStyle.FromUserProfile=true;
					newStyle.Name=Telrarex.Styles.StyleUtils.GetNextNameWithSuffix(style);
					newStyle.NameInDrawing=null;			// This is neccessary for correct update
					
					DialogResult result = CheckForStyleChanged2(true);
					if (result != DialogResult.Cancel)
					{
						// With a filter active, the user-profile group is switched on so that the
						// new style, which is marked as user profile, can appear in the rebuilt
						// tree.
						if (m_filterFlags != 0)
						{
							m_filterFlags |= StyleFlags.UserProfile;
							toolStripButton_ShowUserStyles.Checked = true;
						}
						StyleManager.Default.Add(newStyle);
						m_targetStyle=newStyle;
						UpdateTree();
					}
				}
			}
			catch (Exception) {}
		}

		/// <summary>
		/// Refuses to delete predefined styles and styles referenced from the user profile. If the
		/// manager refuses the removal, it only rebuilds the tree. Otherwise a neighbour is chosen
		/// as the next selection before the node and its emptied groups are removed.
		/// </summary>
		private void toolStripButton_Delete_Click(object sender, System.EventArgs e)
		{
			try
			{
				TreeNode node = treeView.SelectedNode;
				Style style = GetStyle(node);
				if (style != null)
				{
					if (style.IsPredefined)
					{
						ShowError(Resources.CannotDeletePredefinedStyle);
						return;
					}
					if (StyleManager.Default.RefTable.HasParentInUserProfile(style.Id))
					{
						ShowError(Resources.CannotDeleteReferencedStyle);
						return;
					}
					bool result = StyleManager.Default.RemoveFromUserProfile(style);
					if (result == false)
					{
						UpdateTree();
						return;
					}

					m_targetStyle=OtherStyleInGroup(node);
					RemoveNode(node, true);
					UpdateTree();
				}
			}
			catch (Exception) {}
		}

		/// <summary>
		/// Commits pending edits first. It stops there if the style is already in the profile, and
		/// otherwise adds it and refreshes the tree and commands when the manager accepts it.
		/// </summary>
		private void toolStripButton_ToProfile_Click(object sender, System.EventArgs e)
		{
			try
			{
				TreeNode node = treeView.SelectedNode;
				Style style = GetStyle(node);
				if (style != null)
				{
					if (style.IsPredefined)
					{
						ShowError(Resources.PredefinedStyleIsPersistent);
						return;
					}
					// Only reached for non-predefined styles; this expects a current changer to
					// exist whenever a node is selected.
					if (m_currentChanger.IsPropertyChanged)
						propertyCtrl_OnSave(sender, e);
					
					if (style.FromUserProfile)
						return;
					
					bool result = StyleManager.Default.AddToUserProfile(style);
					if (result)
					{
						UpdateTree();
						UpdateUI();
					}
				}
			}
			catch (Exception) {}
		}

		private void toolStripButton_Import_Click(object sender, System.EventArgs e)
		{
			try
			{
				if (openFileDialog.ShowDialog() != DialogResult.OK)
					return;

				// ClearContent is needed before Merge - to avoid duplicate styles names;
				// but styles already applied to the objects will lost their links
				UserProfile.Default.Load(StyleManager.Default, openFileDialog.FileName, UserProfile.LoadFlags.ClearContent);
				// The load cleared the manager's previous content, so every node is rebuilt from
				// the file's styles.
				UpdateTree();

				saveFileDialog.FileName=openFileDialog.FileName;	// we want to save to the same file
				// We don't want to replace the styles list from opened file 
				//   to USER path - it will happen with a standard SaveButton
			}
			catch (Exception exc)
			{
				ShowError(exc.Message);
			}
		}

		private void toolStripButton_Export_Click(object sender, System.EventArgs e)
		{
			try
			{
				if (saveFileDialog.ShowDialog() != DialogResult.OK)
					return;
				UserProfile.Default.Save(StyleManager.Default, saveFileDialog.FileName);
				// Keeps both dialogs pointing at the last file used.
				openFileDialog.FileName = saveFileDialog.FileName;
			}
			catch (Exception exc)
			{
				ShowError(exc.Message);
			}
		}

		private void toolStripButton_Help_Click(object sender, System.EventArgs e)
		{
			ShowHelp(sender as Control);
		}

		private void toolStripButton_Search_Click(object sender, System.EventArgs e)
		{
		}

		#region Filters/View/Grouping

		/// <summary>
		/// The buttons have CheckOnClick, so clicking the active mode's button unchecks it; the
		/// else branch checks it again so one mode always stays checked. The View menu item shares
		/// this handler.
		/// </summary>
		private void toolStripButton_FullTree_Click(object sender, System.EventArgs e)
		{
			if (m_treeMode != StyleTreeMode.FullTree)
			{
				m_treeMode=StyleTreeMode.FullTree;
				toolStripButton_TreeWithoutGroups.Checked = false;
				toolStripButton_FlatList.Checked = false;
				toolStripButton_FullTree.Checked = true;
				UpdateTree();
			}
			else
				toolStripButton_FullTree.Checked=true;
			UpdateMenuTreeItems();
		}

		private void toolStripButton_TreeWithoutGroups_Click(object sender, System.EventArgs e)
		{
			if (m_treeMode != StyleTreeMode.TreeWithoutGroups)
			{
				m_treeMode=StyleTreeMode.TreeWithoutGroups;
				toolStripButton_FullTree.Checked = false;
				toolStripButton_FlatList.Checked = false;
				toolStripButton_TreeWithoutGroups.Checked = true;
				UpdateTree();
			}
			else
				toolStripButton_TreeWithoutGroups.Checked=true;
			UpdateMenuTreeItems();
		}

		private void toolStripButton_FlatList_Click(object sender, System.EventArgs e)
		{
			if (m_treeMode != StyleTreeMode.FlatList)
			{
				m_treeMode=StyleTreeMode.FlatList;
				toolStripButton_FullTree.Checked = false;
				toolStripButton_TreeWithoutGroups.Checked = false;
				toolStripButton_FlatList.Checked = true;
				UpdateTree();
			}
			else
				toolStripButton_FlatList.Checked = true;
			UpdateMenuTreeItems();
		}

		/// <summary>
		/// The three filter handlers each toggle one flag bit to match their button. When every bit
		/// is cleared, GetStyles falls back to showing all groups.
		/// </summary>
		private void toolStripButton_StandardOnly_Click(object sender, System.EventArgs e)
		{
			if (toolStripButton_StandardOnly.Checked)
				m_filterFlags |= StyleFlags.Predefined; 
			else
				m_filterFlags &= ~StyleFlags.Predefined;
			UpdateTree();
		}

		private void toolStripButton_ShowUserStyles_Click(object sender, System.EventArgs e)
		{
			if (toolStripButton_ShowUserStyles.Checked)
				m_filterFlags |= StyleFlags.UserProfile;
			else
				m_filterFlags &= ~StyleFlags.UserProfile;
			UpdateTree();
		}

		private void toolStripButton_ShowDrawingStyles_Click(object sender, System.EventArgs e)
		{
			if (toolStripButton_ShowDrawingStyles.Checked)
				m_filterFlags |= StyleFlags.Drawing; 
			else
				m_filterFlags &= ~StyleFlags.Drawing;
			UpdateTree();
		}

		#endregion

		#region Filter text

		/// <summary>
		/// Enter applies the search text at once and clears the pending flag so that leaving the
		/// box does not rebuild a second time.
		/// </summary>
		private void toolStripTextBox_Search_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Return)
			{
				m_filterTextChanged = false;
				UpdateTree();
			}
		}

		private void toolStripTextBox_Search_Leave(object sender, EventArgs e)
		{
			if (m_filterTextChanged)
			{
				m_filterTextChanged = false;
				UpdateTree();
			}
		}

		/// <summary>
		/// Set by typing and cleared once a rebuild has used the new text.
		/// </summary>
		private bool m_filterTextChanged;
		private void toolStripTextBox_Search_TextChanged(object sender, System.EventArgs e)
		{
			m_filterTextChanged = true;
		}
		#endregion

		#region Help menu handlers

		private void contentsToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			ShowHelp(sender as Control);
		}

		#endregion

		#region File menu handlers

		/// <summary>
		/// Returns without closing if the user cancels the prompt. Any edits still pending after
		/// the prompt are then restored before the parent form closes.
		/// </summary>
		private void exitToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			if (CheckForStyleChanged2(true) == DialogResult.Cancel)
				return;

			// If exit with Cancel we don't want to apply some changed predefined styles
			propertyCtrl_OnCancel(this, e);
			if (ParentForm != null)
				ParentForm.Close();
		}

		#endregion
		
		#region View menu handlers

        /// <summary>
        /// Applies the View menu check to the status strip and mirrors it onto the popup menu item.
        /// </summary>
        private void statusBarToolStripMenuItem_CheckedChanged(object sender, System.EventArgs e)
		{
			ShowStatusBar = statusBarToolStripMenuItem.Checked;
			showStatusBarToolStripMenuItem.Checked = statusBarToolStripMenuItem.Checked;
		}

		private void menuToolStripMenuItem_CheckedChanged(object sender, System.EventArgs e)
		{
			// Mirroring onto the popup item raises its CheckedChanged, which sets this item to the
			// value it already has, so the two handlers do not loop.
			ShowMenu = menuToolStripMenuItem.Checked;
			showMainMenuToolStripMenuItem.Checked = menuToolStripMenuItem.Checked;
		}

		#endregion
		
		#region Popup menu handlers

		private void showMainMenuToolStripMenuItem_CheckedChanged(object sender, System.EventArgs e)
		{
			menuToolStripMenuItem.Checked = showMainMenuToolStripMenuItem.Checked;
		}

		private void showStatusBarToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			statusBarToolStripMenuItem.Checked = showStatusBarToolStripMenuItem.Checked;
		}

		/// <summary>
		/// Marks the selected style as the default. If it had no other pending edits, it is
		/// committed at once and selected again after the rebuild. If it had, the flag joins those
		/// edits until they are saved or cancelled. The rebuild is what makes the new default bold.
		/// </summary>
		private void setDefaultToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				TreeNode node = treeView.SelectedNode;
				Style nodeStyle = GetStyle(node);
				if (nodeStyle != null)
				{
					if (!nodeStyle.IsDefault)
					{
						StyleChanger changer = GetStyleChanger(node);
						
						// Captured before setting IsDefault, so it reflects only the edits made
						// earlier.
						bool isChanged=changer.IsPropertyChanged;	// changed only default prop.
						nodeStyle.IsDefault = true;
						if (!isChanged)
						{
							m_targetStyle=nodeStyle;	// don't forget to select styte after Replace
							changer.Replace();
						}
						UpdateTree();
						PropertyGrid.Refresh();
					}
				}
			}
			catch (Exception exc)
			{
			   ShowError(exc.Message);
			}
		}

		#endregion
		
		#region Tree event handlers

		private void treeView_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			try
			{
				// Group nodes yield a null changer, which clears the grid once any pending edits
				// are resolved.
				StyleChanger changer = GetStyleChanger(e.Node);
				SetForEdit(changer);
				UpdateUI();
			}
			catch (Exception exc)
			{
				// This exception comlains about empty string, but after that the application works:(
				//   And this problem with expanding/collapsing of nodes as a result of exception
				MessageBox.Show(exc.Message, Resources.Error, 
					MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void treeView_AfterExpand(object sender, TreeViewEventArgs e)
		{
			TreeNode node = e.Node;
			// Only folder nodes swap icons; group nodes with an origin icon and style nodes keep
			// theirs.
			if (node.ImageKey == FolderClosedStr)
				node.SelectedImageKey=node.ImageKey=FolderOpenStr;
		}

		private void treeView_AfterCollapse(object sender, TreeViewEventArgs e)
		{
			TreeNode node = e.Node;
			if (node.ImageKey == FolderOpenStr)
				node.SelectedImageKey=node.ImageKey=FolderClosedStr;
		}

		private void treeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			try
			{
				// This is neccessary for the context menu to point to the right item
				if (e.Button==MouseButtons.Right)
					treeView.SelectedNode=e.Node;
			}
			catch (Exception) {}
		}

		#endregion
		
		#region Property grid handlers

		/// <summary>
		/// Reverts a change to a style that is referenced from the user profile, writing the old
		/// value back through the property descriptor. A change to the IsDefault property rebuilds
		/// the tree so the bold node moves. Every accepted change refreshes the commands.
		/// </summary>
		private void propertyCtrl_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
		{
			// always in case of Predefined Style
			Style style = PropertyGrid.SelectedObject as Style;
			if (style == null)
				return;

			if (StyleManager.Default.RefTable.HasParentInUserProfile(style.Id)  &&  style.IsChanged)
			{
				ShowError(Resources.CannotEditReferencedStyle);

				e.ChangedItem.PropertyDescriptor.SetValue(style, e.OldValue);
				PropertyGrid.Refresh();
				return;
			}

			// This property value change means that no hash properties values was changed
			if (e.ChangedItem.Label == Resources.IsDefault)
				UpdateTree();

			UpdateUI();
		}

		private void propertyCtrl_OnSave(object sender, EventArgs e)
		{
			Save(true);
		}

		private void propertyCtrl_OnCancel(object sender, EventArgs e)
		{
			// Does nothing without pending edits. The default flag is read before Restore so that
			// the tree can be rebuilt if the bold node has to move back.
			if (m_currentChanger!=null && m_currentChanger.IsPropertyChanged)
			{
                bool isDefaultChanged = m_currentChanger.IsDefaultChanged;

				m_currentChanger.Restore();
				PropertyGrid.Refresh();
				UpdateUI();

                if (isDefaultChanged)
                    UpdateTree();
			}
		}

		private void propertyCtrl_OnChangeValidating(object sender, CancelEventArgs e)
		{
			Style style = PropertyGrid.SelectedObject as Style;
			if (style == null)
				return;
			// Setting Cancel tells the property control to reject the change when the style's name
			// is not unique.
			if (!style.HasUniqueName)
			{
				ShowError(Resources.NonUniqueName);
				e.Cancel = true;
			}
		}

		#endregion

		#region Misc. event handlers

		/// <summary>
		/// Escape goes through the same path as File, Exit: resolve pending edits, restore the
		/// rest, close the parent form.
		/// </summary>
		internal void StylesCtrl_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape)
				exitToolStripMenuItem_Click(sender, e);
		}

		#endregion

		#endregion

		#region Debug context menu

		private void contextMenuStrip_Debug_Opening(object sender, CancelEventArgs e)
		{
			// needed because of designer bugs
			if (statusStrip.Items.Count == 1)
				statusStrip.Items.RemoveAt(0);
		}

		private void initDemoStylesToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			treeView.Nodes.Clear();
			DemoMode = true;
			// Clearing the static flag makes the next GetStyles call build the demo styles again.
			s_demoStylesAdded = false;
			UpdateTree();
		}

        private void updateTreeToolStripMenuItem_Click(object sender, EventArgs e) {
            this.UpdateTree();
        }

        private void clearNonpredefinedStylesToolStripMenuItem_Click(object sender, EventArgs e) {
            // Leaves only predefined styles in the manager, then rebuilds the tree from what
            // remains.
            StyleManager.Default.ClearNonPredefined();
            this.UpdateTree();
        }

		private void saveUserProfileToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				UserProfile.Default.SaveByCurrentPath(StyleManager.Default);
			}
			catch (Exception exc)
			{
				ShowError(exc.Message);
			}
		}

		private void loadUserProfileToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			try
			{
				// Errors are reported, but the tree is rebuilt either way from whatever the
				// manager now holds.
				UserProfile.Default.LoadByCurrentPath(StyleManager.Default);
			}
			catch (Exception exc)
			{
				ShowError(exc.Message);
			}

			UpdateTree();
		}

		private void realModeToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			// Rebuilds at once so the tree reflects the chosen mode; GetStyles switches to demo
			// styles only while the static flag is still clear.
			DemoMode = false;
			UpdateTree();
		}

		private void demoModeToolStripMenuItem_Click(object sender, System.EventArgs e)
		{
			DemoMode = true;
			UpdateTree();
		}

		#endregion
	}
}
