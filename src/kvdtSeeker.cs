/*
 * Searches every logical drive for .con and pv*.dat files and lists each hit as a checkable tree
 * node. Start first reloads the paths saved in kvdt.cfg beside the executable, and if any of them
 * still exist it asks whether to search again. The walk runs on a thread-pool thread and marshals
 * its UI updates with Invoke. WriteCfg saves the checked nodes' paths back to kvdt.cfg.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.IO;

namespace KVDT
{
	public class kvdtSeeker : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.TextBox textBox1;
		public System.Windows.Forms.TreeView treeView1;
		/// <summary>
		/// Root paths read in the constructor; stays null if GetLogicalDrives throws.
		/// </summary>
		private string[] drives;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// Set by the Stopp button on the UI thread and polled by the worker, so the search ends at
		/// the next directory or file check, not at once.
		/// </summary>
		private bool bStopp = false;
		private string strKVDTFile = "";
		/// <summary>
		/// Number of saved paths that still exist, set by LastResults and used by Start to decide
		/// whether to ask before searching.
		/// </summary>
		private int count = 0;

		public kvdtSeeker()
		{
			InitializeComponent();

			try
			{
				drives = System.Environment.GetLogicalDrives();
			}
			catch
			{
			}
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.panel1 = new System.Windows.Forms.Panel();
			this.button1 = new System.Windows.Forms.Button();
			this.treeView1 = new System.Windows.Forms.TreeView();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.panel1.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.Color.Cornsilk;
			this.panel1.Controls.Add(this.button1);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(344, 43);
			this.panel1.TabIndex = 1;
			// 
			// button1
			// 
			this.button1.BackColor = System.Drawing.SystemColors.Control;
			this.button1.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.button1.Location = new System.Drawing.Point(14, 13);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(85, 24);
			this.button1.TabIndex = 2;
			this.button1.Text = "St&opp";
			this.button1.UseVisualStyleBackColor = false;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// treeView1
			// 
			this.treeView1.CheckBoxes = true;
			this.treeView1.FullRowSelect = true;
			this.treeView1.HideSelection = false;
			this.treeView1.Location = new System.Drawing.Point(14, 49);
			this.treeView1.Name = "treeView1";
			this.treeView1.ShowLines = false;
			this.treeView1.ShowPlusMinus = false;
			this.treeView1.ShowRootLines = false;
			this.treeView1.Size = new System.Drawing.Size(316, 130);
			this.treeView1.TabIndex = 2;
			this.treeView1.DoubleClick += new System.EventHandler(this.treeView1_DoubleClick);
			this.treeView1.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterSelect);
			// 
			// textBox1
			// 
			this.textBox1.BackColor = System.Drawing.SystemColors.Info;
			this.textBox1.Enabled = false;
			this.textBox1.Location = new System.Drawing.Point(14, 185);
			this.textBox1.Multiline = true;
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(316, 36);
			this.textBox1.TabIndex = 3;
			// 
			// kvdtSeeker
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.treeView1);
			this.Controls.Add(this.panel1);
			this.Name = "kvdtSeeker";
			this.Size = new System.Drawing.Size(344, 231);
			this.panel1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		/// <summary>
		/// Adds a node for each &lt;files&gt; child whose value attribute names an existing file;
		/// if kvdt.cfg is missing, count stays 0.
		/// </summary>
		private void LastResults()
		{
			//read entries from configuration file
			count = 0;
			string cfg	= AppDomain.CurrentDomain.BaseDirectory + "kvdt.cfg";
			if( File.Exists( cfg ) == false )
			{
				return;
			}

			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load( cfg );

			XmlNode files = doc.DocumentElement.SelectSingleNode( "files" );
			foreach( XmlNode n in files.ChildNodes )
			{
				if( File.Exists( n.Attributes.GetNamedItem( "value" ).InnerText ) )
				{
					AddNode( n.Attributes.GetNamedItem( "value" ).InnerText );
					count++;
				}
			}
		}

		public void AsyncWait( IAsyncResult ar )
		{}

		public void Start()
		{
			bStopp = false;
			treeView1.Nodes.Clear();
			textBox1.Text = "";
			LastResults();
			bool go = true;
			if( count > 0 )
			{
				if( MessageBox.Show( "Soll weiter gesucht werden?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question ) == DialogResult.No )
				{
					go = false;
				}
			}

			if( go == false )
				return;

			FindConDelegate findCon = new FindConDelegate(FindCon);
			// BeginInvoke runs FindCon off the UI thread so the control stays responsive; the
			// AsyncWait callback ignores the result.
			findCon.BeginInvoke( new AsyncCallback( AsyncWait ), null );
		}

		private delegate void TextDelegate( string strMessage );
		private void AddText( string text )
		{
			textBox1.Text = text;
		}

		private delegate bool FindConDelegate();
		/// <summary>
		/// Walks each drive's top-level directories. An error on one drive, such as a drive that is
		/// not ready, is swallowed and the next drive is tried.
		/// </summary>
		private bool FindCon()
		{
			//liste der vorhandenen laufwerke durchsuchen
			foreach( string s in drives )
			{
				try
				{
					string[] dirs = Directory.GetDirectories( s );
					if( !bStopp )
						SeekKVDT( dirs );
					else
						break;
				}
				catch
				{}
			}
			return true;
		}

		/// <summary>
		/// Depth-first: for each directory it shows the path, adds the directory's .con and pv*.dat
		/// files, then recurses into its subdirectories. An exception from listing a directory
		/// skips the rest of it and its whole subtree.
		/// </summary>
		private bool SeekKVDT( string[] directories )
		{
			//rekursiv inhalt eines verzeichnisses im detail durchforsten
			foreach( string dir in directories )
			{
				if( !bStopp )
				{
					if( textBox1.InvokeRequired )
					{
						this.Invoke(new TextDelegate(AddText), new object[]{dir});
					}
					else
					{
						textBox1.Text = dir;
					}

					try
					{
						string[] filelist = Directory.GetFiles( dir, "*.con" );
						if( filelist.Length > 0 )
						{
							foreach( string f in filelist )
							{
								if( !bStopp )
								{
									// GetFiles with a three-letter extension pattern also matches
									// longer extensions such as .conx; this check keeps only names
									// ending in con.
									if( f.ToLower().EndsWith( "con" ) )
									{
										if( !treeView1.InvokeRequired )
											AddNode( f );
										else
										{
											// Invoke blocks the worker until the UI thread has
											// added the node.
											this.Invoke(new TextDelegate(AddNode), new object[]{f});
										}
									}
								}
								else
									break;
							}
						}
						filelist = Directory.GetFiles( dir, "pv*.dat" );
						if( filelist.Length > 0 )
						{
							foreach( string f in filelist )
							{
								if( !bStopp )
								{
									if( f.ToLower().EndsWith( "dat" ) )
									{
										if( !treeView1.InvokeRequired )
											AddNode( f );
										else
										{
											this.Invoke(new TextDelegate(AddNode), new object[]{f});
										}
									}
								}
								else
									break;
							}
						}

						string[] dirs = Directory.GetDirectories( dir );
						if( dirs.Length > 0 )
							SeekKVDT( dirs );
					}
					catch
					{}
				}
				else
					break;
			}
			return true;
		}

		/// <summary>
		/// The kvnr that kvdtReader fills in by ref becomes the label, with the path appended for
		/// .con files. Tag keeps the full path for WriteCfg and double-click, and reader errors are
		/// swallowed.
		/// </summary>
		public void AddNode( string text )
		{
			try
			{
				kvdtReader r = new kvdtReader();
				string kvnr="";
				if( text.ToUpper().EndsWith("CON") )
				{
					r.GetKVDT( text, ref kvnr );
					treeView1.Nodes.Add( kvnr + "-->" + text ).Tag = text;
				}

				if( !text.ToUpper().EndsWith("DAT") )
					return;

				r.GetPrivat( text, ref kvnr );
				treeView1.Nodes.Add( kvnr ).Tag = text;
			}
			catch
			{}
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			bStopp = true;
		}

		private void treeView1_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			// Selecting a row toggles its check box, so clicking the label checks or unchecks it.
			e.Node.Checked = !e.Node.Checked;
		}

		/// <summary>
		/// Replaces the saved list with one add element per checked node. If the file does not
		/// exist, it first creates a document with an empty files element.
		/// </summary>
		public void WriteCfg()
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			string cfg	= AppDomain.CurrentDomain.BaseDirectory + "kvdt.cfg";

			XmlNode files;
			if( File.Exists( cfg ) )
			{
				doc.Load( cfg );
				files = doc.DocumentElement.SelectSingleNode( "files" );
				files.RemoveAll();
			}
			else
			{
				doc.LoadXml(	"<?xml version='1.0' encoding='iso-8859-1'?>" + 
					"<kvdt>" + 
					"<files/>" + 
					"</kvdt>" );

				files = doc.DocumentElement.SelectSingleNode( "files" );
			}

			foreach( TreeNode n in this.treeView1.Nodes )
			{
				if( n.Checked )
				{
					XmlNode newNode = doc.CreateElement( "add" );
					XmlAttribute a = doc.CreateAttribute( "value" );
					a.InnerText = (string)n.Tag;
					newNode.Attributes.Append( a );
					files.AppendChild( newNode );
				}
			}

			doc.Save( cfg );

		}

		private void treeView1_DoubleClick(object sender, System.EventArgs e)
		{
			if( treeView1.SelectedNode == null )
				return;
			// Opens the Tag path with the application associated with that file.
			System.Diagnostics.Process.Start( (string)treeView1.SelectedNode.Tag );
		}
	}
}
