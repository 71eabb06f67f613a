/*
 * Drives Form1 through reflection: each test opens a small XML move tree, then simulates clicks on
 * its nodes by calling the form's private handlers directly. Private fields such as _process and
 * _boardViewerAppPath are read or set to see the outcome. Viewer tests check the position file
 * written next to the executable and the running process's Linux command line. Dialogs are closed
 * by a WinForms timer that ticks while they are modal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using typhoonUI;

// Tests create forms and close dialogs by timer, so they must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace typhoonUI.Tests
{
	public class Form1Tests
	{
		/// <summary>
		/// Static is included so the same lookup also finds the static Main method.
		/// </summary>
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
		/// <summary>
		/// The tree has a move holding a board and a nested move, plus a note, an empty board and a
		/// boards element with a count attribute. This covers node labels with and without an
		/// attribute value.
		/// </summary>
		const string Xml = "<tree name=\"start\"><move san=\"e4\"><board fen=\"8/8/8/8/4P3/8/8/K6k b - - 0 1\"/>"
			+ "<move san=\"e5\"><board fen=\"8/8/8/4p3/4P3/8/8/K6k w - - 0 2\"/></move></move><note/><board/><boards count=\"2\"/></tree>";
		/// <summary>
		/// The viewer is given this file through its command line, as AssertViewerShows checks.
		/// </summary>
		static readonly string PositionFile = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "boardConfigFile.txt");

		static object Field(Form1 form, string name) { return typeof(Form1).GetField(name, Private).GetValue(form); }
		static object Call(object form, string name, params object[] args) { return typeof(Form1).GetMethod(name, Private).Invoke(form, args); }
		static TreeView Tree(Form1 form) { return (TreeView)Field(form, "_treeView1"); }

		static string WriteFile(string text)
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, text);
			return path;
		}

		static Form1 OpenTree(string viewerPath)
		{
			Form1 form = new Form1();
			// The viewer path is set before any node is opened, so a test chooses a real program,
			// a missing one, or none.
			typeof(Form1).GetField("_boardViewerAppPath", Private).SetValue(form, viewerPath);
			form.Show();
			Call(form, "Display", WriteFile(Xml));
			Tree(form).ExpandAll();
			// Lets pending layout run so node Bounds are valid before RightClick hit-tests them.
			Application.DoEvents();
			return form;
		}

		static TreeNode Node(TreeNodeCollection nodes, string text)
		{
			foreach (TreeNode node in nodes)
			{
				// Depth-first search: a node's own text is checked before its children, and the
				// first match in tree order wins.
				TreeNode found = node.Text == text ? node : Node(node.Nodes, text);
				if (found != null)
					return found;
			}
			return null;
		}

		static void RightClick(Form1 form, string text)
		{
			System.Drawing.Rectangle bounds = Node(Tree(form).Nodes, text).Bounds;
			// The point lies two pixels inside the node's bounds, so the handler's hit test lands
			// on that node rather than its edge.
			Call(form, "OnTreeViewMouseDown", null, new MouseEventArgs(MouseButtons.Right, 1, bounds.X + 2, bounds.Y + 2, 0));
		}

		static Process DoubleClick(Form1 form, string text)
		{
			Tree(form).SelectedNode = Node(Tree(form).Nodes, text);
			Call(form, "OnTreeViewDoubleClick", null, EventArgs.Empty);
			// Whatever _process holds afterwards is returned, so null means no viewer was started
			// by this click.
			return (Process)Field(form, "_process");
		}

		static void AssertViewerShows(Process viewer, string position)
		{
			Assert.Equal(position, File.ReadAllText(PositionFile).TrimEnd());
			// Still running after one second shows the viewer really launched instead of exiting
			// on bad arguments.
			Assert.False(viewer.WaitForExit(1000));
			// /proc/<id>/cmdline separates arguments with NUL bytes; turning them into spaces lets
			// Contains match "/lpf" and the path together.
			string commandLine = File.ReadAllText("/proc/" + viewer.Id + "/cmdline").Replace('\0', ' ');
			Assert.Contains("/usr/games/xboard", commandLine);
			Assert.Contains("/lpf " + PositionFile, commandLine);
		}

		/// <summary>Closes every open dialog other than a Form1 and records its caption.</summary>
		static Timer CloseDialogs(List<string> captions)
		{
			Timer timer = new Timer();
			timer.Interval = 300;
			// Snapshotting with ToList matters because Close changes Application.OpenForms during
			// the loop.
			timer.Tick += delegate
			{
				foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1)).ToList())
				{
					captions.Add(dialog.Text);
					dialog.Close();
				}
			};
			timer.Start();
			return timer;
		}

		[Fact]
		public void MainOpensTheWindowWithFileOpenAndAnEmptyTree()
		{
			string seen = null;
			Timer timer = new Timer();
			timer.Interval = 300;
			timer.Tick += delegate
			{
				Form1 form = Application.OpenForms.OfType<Form1>().Single();
				// Collects the caption, the first menu and its first item, and the root node count
				// into one string so a single Assert checks them all.
				seen = form.Text + "|" + form.Menu.MenuItems[0].Text + ">" + form.Menu.MenuItems[0].MenuItems[0].Text + "|" + Tree(form).Nodes.Count;
				timer.Stop();
				form.Close();
			};
			timer.Start();
			// Main runs the message loop until the timer closes the form; the null target works
			// because Main is static.
			Call(null, "Main");
			Assert.Equal("Fenmenix's Move Tree|File>Open|0", seen);
		}

		[Fact]
		public void OpenShowsNestedLabelsAndABrokenFileKeepsTheTree()
		{
			using (Form1 form = OpenTree(null))
			{
				TreeNode root = Tree(form).Nodes.Cast<TreeNode>().Single();
				Assert.Equal("tree start", root.Text);
				Assert.Equal(new[] { "move e4", "note", "board", "boards 2" }, root.Nodes.Cast<TreeNode>().Select(n => n.Text));
				Assert.Equal(new[] { "board 8/8/8/8/4P3/8/8/K6k b - - 0 1", "move e5" }, root.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
				Assert.Equal("board 8/8/8/4p3/4P3/8/8/K6k w - - 0 2", root.Nodes[0].Nodes[1].Nodes.Cast<TreeNode>().Single().Text);

				List<string> captions = new List<string>();
				// Disposing the timer after Display returns stops it from closing dialogs in later
				// steps.
				using (CloseDialogs(captions))
					Call(form, "Display", WriteFile("<tree><move></tree>"));
				Assert.Equal(new[] { "Error" }, captions);
				// The same root object proves the malformed file left the existing tree untouched.
				Assert.Same(root, Tree(form).Nodes.Cast<TreeNode>().Single());

				using (CloseDialogs(captions))
					Call(form, "Display", WriteFile("<tree><!-- c --><move san=\"e4\">text<![CDATA[x]]><board/></move></tree>"));
				Assert.Equal(new[] { "Error" }, captions);
				root = Tree(form).Nodes.Cast<TreeNode>().Single();
				Assert.Equal("move e4", root.Nodes.Cast<TreeNode>().Single().Text);
				Assert.Equal("board", root.Nodes[0].Nodes.Cast<TreeNode>().Single().Text);
			}
		}

		[Fact]
		public void ViewingABoardStartsXBoardAndASecondViewEndsTheFirst()
		{
			using (Form1 form = OpenTree("/usr/games/xboard"))
			{
				// A separate handle fetched by id stays usable for waiting after the form replaces
				// _process.
				Process first = Process.GetProcessById(DoubleClick(form, "board 8/8/8/8/4P3/8/8/K6k b - - 0 1").Id);
				AssertViewerShows(first, "8/8/8/8/4P3/8/8/K6k b - - 0 1");

				RightClick(form, "board 8/8/8/4p3/4P3/8/8/K6k w - - 0 2");
				Assert.NotNull(Tree(form).ContextMenu);
				Call(form, "OnViewBoardMenuClicked", null, EventArgs.Empty);
				Assert.Null(Tree(form).ContextMenu);
				// The second view must end the first viewer, which should exit within five
				// seconds.
				Assert.True(first.WaitForExit(5000));
				AssertViewerShows((Process)Field(form, "_process"), "8/8/8/4p3/4P3/8/8/K6k w - - 0 2");
			}
		}

		[Fact]
		public void ClosingTheWindowEndsTheViewer()
		{
			Form1 form = OpenTree("/usr/games/xboard");
			Process viewer = Process.GetProcessById(DoubleClick(form, "board 8/8/8/8/4P3/8/8/K6k b - - 0 1").Id);
			Assert.False(viewer.WaitForExit(1000));
			form.Close();
			Assert.True(viewer.WaitForExit(5000));
		}

		[Fact]
		public void AViewerThatCannotRunIsReportedAndAskedForAgain()
		{
			using (Form1 form = OpenTree("/nonexistent/xboard"))
			{
				List<string> captions = new List<string>();
				using (CloseDialogs(captions))
					Assert.Null(DoubleClick(form, "board 8/8/8/8/4P3/8/8/K6k b - - 0 1"));
				Assert.Equal(new[] { "Error" }, captions);
				// The cleared path means the next view has to ask for a viewer again.
				Assert.Null(Field(form, "_boardViewerAppPath"));
			}
		}

		[Fact]
		public void OnlyABoardWithAPositionIsViewedOrGetsTheMenu()
		{
			using (Form1 form = OpenTree("/usr/games/xboard"))
			{
				// Deleting the file first lets the final check prove that neither click wrote a
				// position.
				File.Delete(PositionFile);
				foreach (string text in new[] { "board", "boards 2" })
				{
					Assert.Null(DoubleClick(form, text));
					RightClick(form, text);
					Assert.Null(Tree(form).ContextMenu);
				}
				Assert.False(File.Exists(PositionFile));
			}
		}

		[Fact]
		public void ADismissedMenuIsNotShownOverAnotherNode()
		{
			using (Form1 form = OpenTree(null))
			{
				RightClick(form, "board 8/8/8/8/4P3/8/8/K6k b - - 0 1");
				Assert.NotNull(Tree(form).ContextMenu);
				// Right-clicking a node without a position must clear the menu left by the earlier
				// click.
				RightClick(form, "move e4");
				Assert.Null(Tree(form).ContextMenu);
			}
		}
	}
}
