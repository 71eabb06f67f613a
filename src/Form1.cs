using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Diagnostics;
using System.IO;

namespace typhoonUI
{
	/// <summary>
	/// Dirt-simple xml to treeview display.
	/// </summary>
	public class Form1 : System.Windows.Forms.Form
	{
		const string TAG_VALUE_SEPARATOR = " ";
		const string BOARD_TAG_NAME = "board";
		const string POSITION_FILE_NAME = "boardConfigFile.txt";
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.TreeView _treeView1;
		ContextMenu _contextMenu;
		string _applicationDir;
		string _boardViewerAppPath = null;
		Process _process = null;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Main form allows to select the xml file.
		/// </summary>
		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			_contextMenu = new ContextMenu();
			MenuItem item = new MenuItem("View board");
			item.Click += new EventHandler(OnViewBoardMenuClicked);
			_contextMenu.MenuItems.Add(item);

			_applicationDir = Path.GetDirectoryName(Application.ExecutablePath);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				// Closes any viewer this form started, so it does not outlive the tool.
				KillProcess();
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this._treeView1 = new System.Windows.Forms.TreeView();
			this.SuspendLayout();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem1});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					   this.menuItem2});
			this.menuItem1.Text = "File";
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 0;
			this.menuItem2.Text = "Open";
			this.menuItem2.Click += new System.EventHandler(this.OpenMenu_Click);
			// 
			// _treeView1
			// 
			this._treeView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this._treeView1.HideSelection = false;
			this._treeView1.ImageIndex = -1;
			this._treeView1.Name = "_treeView1";
			this._treeView1.SelectedImageIndex = -1;
			this._treeView1.Size = new System.Drawing.Size(680, 600);
			this._treeView1.TabIndex = 0;
			this._treeView1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnTreeViewMouseDown);
			this._treeView1.DoubleClick += new System.EventHandler(this.OnTreeViewDoubleClick);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(680, 598);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this._treeView1});
			this.Menu = this.mainMenu1;
			this.Name = "Form1";
			this.Text = "Fenmenix\'s Move Tree";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.Run(new Form1());
		}

		private void OpenMenu_Click(object sender, EventArgs e)
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Multiselect = false;
			dlg.Filter = "XML files (*.xml)|*.xml|All files (*.*)|*.*" ;
			if (DialogResult.OK == dlg.ShowDialog(this))
			{
				 Display(dlg.FileName);
			}
		}

		/// <summary>
		/// Attempt to display XML from the specified file in treeview
		/// </summary>
		/// <param name="filename">The xml file to be displayed</param>
		private void Display(string filename)
		{
			try 
			{
				XmlDocument doc = new XmlDocument();

				//load XML data into the document
				doc.Load(filename);
				// Cleared only after a successful load, so a bad file leaves the previous tree on
				// screen.
				_treeView1.Nodes.Clear();

				string name = doc.DocumentElement.Name;
				if (doc.DocumentElement.HasAttributes)
					name = name + TAG_VALUE_SEPARATOR + doc.DocumentElement.Attributes[0].Value;

				_treeView1.Nodes.Add(new TreeNode(name));
				AddNode(doc.DocumentElement, _treeView1.Nodes[0]);
			}
			catch (Exception e)
			{
				MessageBox.Show( this, e.Message+"\r\n"+e.StackTrace,"Error",MessageBoxButtons.OK,MessageBoxIcon.Error); 
			}
		}
		
		/// <summary>
		/// Add the XML node and recurse through adding all child nodes
		/// </summary>
		/// <param name="element">The XmlElement to be displayed</param>
		/// <param name="parent">The treenode to connect this element to.</param>
		private void AddNode(XmlElement element, TreeNode parent)
		{
			//This procedure is called to add all subnodes of the provided element
			//To the provided parent node. The function called itself to make this happen.

			//if a given element has children, we iterate through that collection
			//so that the function can call itself
			if( element.HasChildNodes ) 
			{
				// Only element children are shown; text, comment and CDATA children are skipped.
				foreach( XmlElement e in element.SelectNodes("*") ) 
				{
					string name = e.Name;
					// Only the first attribute is shown; any others are dropped from the label.
					if (e.HasAttributes)
						name = name + TAG_VALUE_SEPARATOR + e.Attributes[0].Value;
					TreeNode node = new TreeNode(name);
					parent.Nodes.Add(node);

					//this call allows the function to add ALL the node's children
					//even if they have children of their own   
					AddNode(e, node);
				}
			}
		}

		private void OnTreeViewMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Selecting on any button press makes the double-click and menu handlers act on the
			// node under the pointer, not a stale selection.
			_treeView1.SelectedNode = _treeView1.GetNodeAt(e.X, e.Y);
			_treeView1.ContextMenu = null;

			if (e.Button.Equals(MouseButtons.Right) && _treeView1.SelectedNode != null)
			{
				string text = _treeView1.SelectedNode.Text;
				// Board nodes are recognised by the tag name and separator, so only a board
				// element with a first attribute matches.
				if (text.StartsWith(BOARD_TAG_NAME + TAG_VALUE_SEPARATOR))
				{
					// The menu is attached only on a right-click over a board node and removed
					// on the next mouse-down or after a click, so other nodes get no menu.
					_treeView1.ContextMenu = _contextMenu;
				}
			}

		}

	
		private void OnViewBoardMenuClicked(object sender, System.EventArgs e)
		{
			if (_treeView1.SelectedNode != null)
			{
				string text = _treeView1.SelectedNode.Text;
				if (text.StartsWith(BOARD_TAG_NAME + TAG_VALUE_SEPARATOR))
				{
					ViewBoard(text);
				}
			}
			_treeView1.ContextMenu = null;
		}

		private DialogResult SetViewerAppPath()
		{
			DialogResult ret = DialogResult.OK;

			// The path is asked for once per run; a cancel returns Cancel and the board file is
			// still written but not shown.
			if (_boardViewerAppPath == null)
			{
				ret = MessageBox.Show(this, "Please set path to Winboard or XBoard viewer app", "Input requested", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
				if (ret == DialogResult.OK)
				{
					OpenFileDialog dlg = new OpenFileDialog();
					dlg.Filter = "Executable files (*.exe)|*.exe" ;
					dlg.Multiselect = false;
					ret = dlg.ShowDialog(this);
					if (ret == DialogResult.OK)
					{
						_boardViewerAppPath = dlg.FileName;
					}
				}
			}
	
			return ret;
		}

		private void KillProcess()
		{
			if (_process != null)
			{
				if (!_process.HasExited)
				{
					if (!_process.CloseMainWindow())
					{
						// forceful kill, the app has abandoned us.
						_process.Kill();
					}
				}
				// Released and cleared even after a kill so Dispose and later views never touch an
				// exited process.
				_process.Dispose();
				_process = null;
			}
		}

		private void OnTreeViewDoubleClick(object sender, System.EventArgs e)
		{
			if (_treeView1.SelectedNode == null)
				return;
			string text = _treeView1.SelectedNode.Text;
			if (text.StartsWith(BOARD_TAG_NAME + TAG_VALUE_SEPARATOR))
			{
				ViewBoard(text);
			}
		}

		private void ViewBoard(string text)
		{
			// Drops the tag name and one separator, so "board X" yields "X". Callers pass only
			// labels that start with both.
			string position = text.Substring(BOARD_TAG_NAME.Length+TAG_VALUE_SEPARATOR.Length);

			// write text to file
			StreamWriter file = new StreamWriter(new FileStream(Path.Combine(_applicationDir, POSITION_FILE_NAME), FileMode.Create, FileAccess.Write));
			file.WriteLine(position);
			file.Close();
			// start process with that file as argument
			if (SetViewerAppPath() == DialogResult.OK)
			{
				try
				{
					// Only one viewer instance is kept; the previous one is asked to close, then
					// killed if it has no main window to close.
					KillProcess();
					ProcessStartInfo info = new ProcessStartInfo(_boardViewerAppPath);
					info.Arguments = "/mode editposition /ncp /top /coords /size small /lpf \"" + Path.Combine(_applicationDir, POSITION_FILE_NAME) + "\"";
					_process = new Process();
					_process.StartInfo = info;
					_process.Start();
				}
				catch (Exception) 
				{
					MessageBox.Show( this, "Unable to run viewer app","Error",MessageBoxButtons.OK,MessageBoxIcon.Error); 
					// Forgetting the path makes the next view ask for the executable again.
					_boardViewerAppPath = null;
					_process = null;
				}
			}
		}
	}
}
