/*
 * A Windows Forms app that signs a user in through the Windows Live ID client library and then
 * builds a tree of their public SkyDrive folders and files by downloading HTML pages and pulling
 * href values out with a regex. The sign-in button authenticates, stores the cid and starts a
 * refresh. The refresh clears the tree and runs a BackgroundWorker, whose DoWork handler reads the
 * home page, adds a node for the user and calls AddNode for each folder link; AddNode recurses
 * into every page it finds. Tree and label changes from the worker go through Invoke with small
 * delegates. Clicking a node stores the URL kept in its Name, and the link label opens that URL in
 * the shell.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Web;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.WindowsLive.Id.Client;
using System.ComponentModel;

namespace LiveIDSkyDriveApp
{
    /// <summary>
    /// Runs the one main form on an STA thread; the form's constructor does the identity setup.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }

    public class frmMain : Form
    {
        /// <summary>
        /// Created once in the constructor; if creation throws, sign-in is disabled and these stay
        /// unset.
        /// </summary>
        private IdentityManager idmgr;
        private Identity oID;
        /// <summary>
        /// Top tree node; each refresh clears its children and the worker hangs the user's title
        /// node under it.
        /// </summary>
        private TreeNode root;
        private TreeNode title;
        /// <summary>
        /// Built in HandlesDowork and reused by AddNode, so AddNode depends on a DoWork pass having
        /// run first.
        /// </summary>
        private Regex r;

        /// <summary>
        /// {0} takes the cid; AddNode uses the result as the base URL when it compares links
        /// against a folder's own page.
        /// </summary>
        string skydriveurl = "http://cid-{0}.skydrive.live.com/";
        string skydrivehome = Properties.Settings.Default.SkydriveHome;
        /// <summary>
        /// Empty until a successful Authenticate copies the identity's cid here.
        /// </summary>
        string cid = "";
        string user = "";

        /// <summary>
        /// Name of the last clicked node, which is always a URL or empty; the link label opens it.
        /// </summary>
        string downloadopen = "";

        /// <summary>
        /// Runs HandlesDowork off the UI thread; btnCheck_Click checks IsBusy so two crawls never
        /// overlap.
        /// </summary>
        BackgroundWorker getFolders;

        private IContainer components;
        private Button btnCheck;
        private Button btnSignIn;
        private Label lblInfo;
        private TreeView treeView1;
        private PictureBox pictureBox1;
        private LinkLabel linkLabel1;
        private Label lblAdding;

        public frmMain()
        {
            InitializeComponent();

            // No progress or cancel support; the completed handler hides the spinner and reports
            // any exception thrown in DoWork.
            getFolders = new BackgroundWorker();
            getFolders.WorkerReportsProgress = false;
            getFolders.WorkerSupportsCancellation = false;
            getFolders.RunWorkerCompleted += HandlesWorkerCompleted;
            getFolders.DoWork += HandlesDowork;

            try
            {
                
                idmgr = IdentityManager.CreateInstance("SampleVendor;contact@vendor.example;Simple SkyDrive App", "Simple SkyDrive App");
                // The identity is only created here; it is authenticated later, in the sign-in
                // click handler.
                oID = idmgr.CreateIdentity();

            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to initialise for the following reason: " + ex.Message, "Big Fat Hairy Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // If the identity cannot be created, sign-in is turned off and the rest of the setup
                // (labels, root node) is skipped.
                btnSignIn.Enabled = false;
                return;
            }

            lblInfo.Text = "Not signed in";
            lblAdding.Text = "";
            btnSignIn.Text = "&Sign in";
            // Like every node, the root keeps a URL in Name, so clicking it gives the link label
            // something to open.
            root = treeView1.Nodes.Add("SkyDrive");
            root.Name = "http://skydrive.live.com/";

        }

        #region backgrund work stuff

        /// <summary>
        /// Handles the dowork part of the background worker
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandlesDowork(object sender, DoWorkEventArgs e)
        {
            // This runs on a worker thread, so every UI change is marshalled with Invoke; the
            // spinner stays up and the buttons stay disabled until HandlesWorkerCompleted.
            Invoke(new ShowHide(ShowHideSpinner), true);
            // let's collect the links to the public folders
            Match m;
            string url, html;
            List<string> links;
            MatchCollection mc;

            // The settings value holds {0}, which the cid replaces to give the home page address.
            url = string.Format(skydrivehome, cid);
            html = GetSource(url);
            links = new List<string>();

            // The url group captures either a double-quoted href value or an unquoted value up to
            // and including the following space.
            r = new Regex(@"href\s*=\s*(?:(?:\""(?<url>[^\""]*)\"")|(?<url>[^\s]* ))");
            mc = r.Matches(html);

            // If the name span is missing, user keeps its value from the previous run (empty on
            // the first).
            m = Regex.Match(html, "<span id=\"sdx_crd_name\">(.*?)</span>");
            if (m.Success)
            {
                user = HttpUtility.HtmlDecode(m.Groups[1].Value);
            }

            // Every group is checked, including group 0 (the whole href=... text), but only the
            // url group can begin with the cid prefix.
            foreach (Match match in mc)
            {
                foreach (Group group in match.Groups)
                {
                    string val = group.Value ?? "";
                    if (val.StartsWith(@"http://cid-"))
                    {
                        links.Add(val);
                    }
                }
            }

            // Returning here builds no tree; the completed handler still hides the spinner.
            if (links.Count == 0)
            {
                MessageBox.Show("Sorry, you do not have any public folders to show", "Doh", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            //add the users name to an empty root node
            title = new TreeNode(user);
            // The title node opens the home page when it is clicked.
            title.Name = url;
            Invoke(new AddToTree(AddToTreeFunction), title, root);
            Invoke(new ChangeAdding(ChangeAddingFile), "user: " + user);

            string folder = "";

            foreach (string val in links)
            {
                // Adding 12 skips "browse.aspx" (11 characters) plus one separator, e.g.
                // ".../browse.aspx/Docs" gives "Docs".
                folder = HttpUtility.UrlDecode(val.Substring(val.IndexOf("browse.aspx") + 12), System.Text.Encoding.ASCII);
                TreeNode n = new TreeNode(folder);
                n.Name = val;
                n.ToolTipText = folder;

                Invoke(new AddToTree(AddToTreeFunction), n, title);
                Invoke(new ChangeAdding(ChangeAddingFile), "folder: " + folder);

                // Fetches the folder page and adds its files and subfolders under n, recursively.
                AddNode(val, n);
            }

            //expand suff so you can see what's there
            Invoke(new Expand(ExpandTrees));
            
        }

        private void HandlesWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Invoke(new ShowHide(ShowHideSpinner), false);
            if (e.Error != null)
            {
                MessageBox.Show("There was an error: " + e.Error.Message, "Big Fat Hairy Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion
        #region button stuff

        /// <summary>
        /// Refresh starts disabled and is enabled only when ShowHideSpinner(false) runs after a
        /// crawl; clearing the root first makes each run rebuild the tree from scratch.
        /// </summary>
        private void btnCheck_Click(object sender, EventArgs e)
        {
            if (oID.IsAuthenticated)
            {
                if (getFolders.IsBusy)
                {
                    MessageBox.Show("There is a check in progress, please wait.", "Doh", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                else
                {
                    root.Nodes.Clear();
                    getFolders.RunWorkerAsync();

                }
            }
            else
            {
                MessageBox.Show("Sorry, you're not signed in, please sign in.");
            }
        }

        /// <summary>
        /// Downloads the page at link and scans every href group. The first livefilestore link sets
        /// parentnode's Name, so the node opens that file. Other cid links to self.aspx or
        /// browse.aspx pages become child nodes and are crawled in turn, unless they are the
        /// folder's own page, end in a slash, end with the parent's Name or occur inside the
        /// current link. Recursion stops when a page yields no such link.
        /// </summary>
        private void AddNode(string link, TreeNode parentnode)
        {
            string url = string.Format(skydriveurl, cid);
            string folder = "";

            string html = GetSource(link);
            // The page is fetched with the encoded link; the comparisons below use the decoded
            // form.
            link = HttpUtility.UrlDecode(link, System.Text.Encoding.ASCII);
            folder = link.Substring(link.IndexOf("browse.aspx") + 12);

            // Set by the first livefilestore link, so later ones fall through to the link checks.
            bool isFolderLink = false;
            MatchCollection mc = r.Matches(html);
            foreach (Match match in mc)
            {
                foreach (Group group in match.Groups)
                {
                    string val = HttpUtility.UrlDecode(group.Value ?? "", System.Text.Encoding.ASCII);

                    if (val.Contains("livefilestore.com") && !isFolderLink)
                    {
                        parentnode.Name = val.Substring(6, val.IndexOf("?download") + 3); //this is so we can open only folders with stuff in 'em
                        isFolderLink = true;
                    }
                    else
                    {
                        if (val.StartsWith(@"http://cid-") && link.Contains("browse.aspx"))
                        {
                            if (val.Contains("self.aspx") || val.Contains("browse.aspx"))
                            {
                                // Skips the folder's own self.aspx page with or without a trailing
                                // slash, e.g. base + "self.aspx/Docs".
                                if (val != string.Format("{0}self.aspx/{1}", url, folder) && val != string.Format("{0}self.aspx/{1}/", url, folder))
                                {
                                    if (val != link || val != link + "/")
                                    {
                                        if (!val.EndsWith("/") && !val.EndsWith(parentnode.Name) && !link.Contains(val))
                                        {
                                            string filefolder = "";
                                            TreeNode n = new TreeNode();

                                            if (val.Contains("self.aspx"))
                                            {
                                                // Skips "self.aspx/", the folder and one more
                                                // separator, e.g. ".../self.aspx/Docs/a.txt" with
                                                // folder "Docs" gives "a.txt".
                                                filefolder = val.Substring(val.IndexOf("self.aspx") + 10 + folder.Length + 1);
                                                Invoke(new ChangeAdding(ChangeAddingFile), "file: " + filefolder);
                                            }

                                            if (val.Contains("browse.aspx"))
                                            {
                                                // With folder "Docs", ".../browse.aspx/Docs/Sub"
                                                // gives "/Sub", keeping its leading slash; this
                                                // replaces the self.aspx text when both occur.
                                                filefolder = val.Substring(val.IndexOf("browse.aspx") + 12 + folder.Length);
                                                Invoke(new ChangeAdding(ChangeAddingFile), "folder: " + filefolder);
                                            }

                                            n.Text = filefolder;
                                            n.Name = val;

                                            Invoke(new AddToTree(AddToTreeFunction), n, parentnode);

                                            // Recurses with the raw group value, just as the top
                                            // level passes undecoded links.
                                            AddNode(group.Value, n);
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the whole response body, or an empty string after a message box on any failure,
        /// so callers then find no matches and add nothing.
        /// </summary>
        private string GetSource(string link)
        {
            string source = "";

            try
            {
                WebRequest theRequest = WebRequest.Create(link);
                using (WebResponse theResponse = theRequest.GetResponse())
                using (Stream theStream = theResponse.GetResponseStream())
                using (StreamReader sr = new StreamReader(theStream))
                {
                    source = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("There was an error: " + ex.Message, "Big Fat Hairy Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return source;

        }

        /// <summary>
        /// Toggles between sign-in and sign-out; a successful sign-in stores the cid and starts a
        /// refresh right away.
        /// </summary>
        private void btnSignin_Click(object sender, EventArgs e)
        {
            if (!oID.IsAuthenticated)
            {
                try
                {
                    if (oID.Authenticate())
                    {
                        lblInfo.Text = "Signed in as: " + oID.UserName;
                        btnSignIn.Text = "&Sign Out";

                        cid = oID.cId;
                        btnCheck_Click(this, e);

                    }
                    else
                    {
                        MessageBox.Show("Authentication failed");
                    }

                }
                catch (WLLogOnException logEx)
                {
                    // FlowUrl can be null, so the message only offers a URL when there is one.
                    if (logEx.FlowUrl != null)
                    {
                        MessageBox.Show(logEx.ErrorString + "Please go to " + logEx.FlowUrl.AbsoluteUri + "to correct the condition that caused the error", "Big Fat Hairy Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        MessageBox.Show(logEx.ErrorString);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("There was an error: " + ex.Message, "Big Fat Hairy Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            else
            {
                // Signing out closes the identity, disables Refresh and empties the tree.
                oID.CloseIdentityHandle();
                lblInfo.Text = "Not signed in";
                btnSignIn.Text = "&Sign In";
                btnCheck.Enabled = false;
                root.Nodes.Clear();
            }
        }

        #endregion

        //For asynchronous functions

        private delegate void AddToTree(TreeNode node, TreeNode parentnode);
        /// <summary>
        /// These delegates are the Invoke targets the worker uses, so tree and label changes happen
        /// on the UI thread.
        /// </summary>
        private void AddToTreeFunction(TreeNode node, TreeNode parentnode)
        {
            parentnode.Nodes.Add(node);
        }

        private delegate void Expand();
        private void ExpandTrees()
        {
            root.Expand();
            title.Expand();
        }

        private delegate void ShowHide(bool yn);
        /// <summary>
        /// Showing the spinner disables both buttons and shows the progress label; hiding it
        /// reverses all four.
        /// </summary>
        private void ShowHideSpinner(bool yn)
        {
            pictureBox1.Visible = yn;
            btnCheck.Enabled = !yn;
            btnSignIn.Enabled = !yn;
            lblAdding.Visible = yn;
        }

        private delegate void ChangeAdding(string filefolder);
        /// <summary>
        /// Also makes the label visible, since the spinner may not have shown it yet.
        /// </summary>
        private void ChangeAddingFile(string filefolder)
        {
            lblAdding.Visible = true;
            lblAdding.Text = "Adding " + filefolder;
        }

        /// <summary>
        /// Once a node has been clicked the link label stays enabled; the stored Name is checked
        /// when the link is clicked.
        /// </summary>
        private void treeView1_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            linkLabel1.Enabled = true;
            downloadopen = e.Node.Name;
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Uri target;
            // Only absolute http or https URLs are opened; an empty Name or any other scheme does
            // nothing.
            if (downloadopen != String.Empty
                && Uri.TryCreate(downloadopen, UriKind.Absolute, out target)
                && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
            {
                Process p = new Process();
                // Shell execution hands the URL to the default browser.
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.FileName = downloadopen;
                p.Start();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Releases designer components, then lets the base Form dispose its controls.
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer layout: Refresh, the spinner image, the link label and the progress label all
        /// start disabled or hidden.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmMain));
            this.btnCheck = new Button();
            this.btnSignIn = new Button();
            this.lblInfo = new Label();
            this.treeView1 = new TreeView();
            this.pictureBox1 = new PictureBox();
            this.linkLabel1 = new LinkLabel();
            this.lblAdding = new Label();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnCheck
            // 
            this.btnCheck.Enabled = false;
            this.btnCheck.Location = new System.Drawing.Point(32, 162);
            this.btnCheck.Name = "btnCheck";
            this.btnCheck.Size = new System.Drawing.Size(215, 125);
            this.btnCheck.TabIndex = 1;
            this.btnCheck.Text = "&Refresh";
            this.btnCheck.UseVisualStyleBackColor = true;
            this.btnCheck.Click += new EventHandler(this.btnCheck_Click);
            // 
            // btnSignIn
            // 
            this.btnSignIn.Location = new System.Drawing.Point(32, 12);
            this.btnSignIn.Name = "btnSignIn";
            this.btnSignIn.Size = new System.Drawing.Size(215, 129);
            this.btnSignIn.TabIndex = 0;
            this.btnSignIn.Text = "Sign in";
            this.btnSignIn.UseVisualStyleBackColor = true;
            this.btnSignIn.Click += new EventHandler(this.btnSignin_Click);
            // 
            // lblInfo
            // 
            this.lblInfo.AutoSize = true;
            this.lblInfo.Location = new System.Drawing.Point(29, 320);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(0, 13);
            this.lblInfo.TabIndex = 3;
            // 
            // treeView1
            // 
            this.treeView1.Location = new System.Drawing.Point(265, 12);
            this.treeView1.Name = "treeView1";
            this.treeView1.Size = new System.Drawing.Size(251, 275);
            this.treeView1.TabIndex = 4;
            this.treeView1.NodeMouseClick += new TreeNodeMouseClickEventHandler(this.treeView1_NodeMouseClick);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(368, 117);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(34, 34);
            this.pictureBox1.TabIndex = 5;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Visible = false;
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Enabled = false;
            this.linkLabel1.Location = new System.Drawing.Point(262, 320);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(86, 13);
            this.linkLabel1.TabIndex = 6;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "Download/Open";
            this.linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // lblAdding
            // 
            this.lblAdding.AutoSize = true;
            this.lblAdding.Location = new System.Drawing.Point(262, 298);
            this.lblAdding.Name = "lblAdding";
            this.lblAdding.Size = new System.Drawing.Size(40, 13);
            this.lblAdding.TabIndex = 7;
            this.lblAdding.Text = "Adding";
            this.lblAdding.Visible = false;
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(528, 343);
            this.Controls.Add(this.lblAdding);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.treeView1);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.btnSignIn);
            this.Controls.Add(this.btnCheck);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Your SkyDrive Public Files & Folders";
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }

}
