using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SkyDrive;
using Xunit;

namespace LiveIDSkyDriveApp.Tests
{
    /// <summary>
    /// Starts the program through its own Main and works its window as a user would. Message
    /// boxes are closed as they come, and their texts kept in Messages. Every start runs on one
    /// UI thread: Mono posts each BackgroundWorker's completion through a control made on the
    /// first thread that ran a window.
    /// </summary>
    class RunningApp : IDisposable
    {
        /// <summary>
        /// Queue drained by the single UI thread below, which runs each start to completion before
        /// taking the next, so a new program's Main only begins once the previous one has returned.
        /// </summary>
        private static BlockingCollection<Action> starts = new BlockingCollection<Action>();
        public frmMain Form;
        public List<string> Messages = new List<string>();
        /// <summary>
        /// Set when Main returns, so Dispose waits until the program has really finished before the
        /// next test changes the server or the environment.
        /// </summary>
        private ManualResetEvent ended = new ManualResetEvent(false);

        static RunningApp()
        {
            Thread ui = new Thread(() =>
            {
                foreach (Action start in starts.GetConsumingEnumerable())
                {
                    start();
                }
            });
            // A background thread lets the test process exit while this thread still blocks on the
            // empty queue.
            ui.IsBackground = true;
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        public RunningApp()
        {
            starts.Add(() =>
            {
                // Passing null arguments works only for a Main without parameters.
                typeof(frmMain).Assembly.EntryPoint.Invoke(null, null);
                ended.Set();
            });
            // Polls until a frmMain is open with its handle created, because Invoke and
            // BeginInvoke need a handle; Form is assigned inside the condition.
            Until(() => (Form = Application.OpenForms.OfType<frmMain>().FirstOrDefault()) != null && Form.IsHandleCreated);
        }

        public T On<T>(Func<T> read)
        {
            // Runs read on the UI thread and blocks for its result, which comes back as object and
            // is cast back to T.
            return (T)Form.Invoke(read);
        }

        public string Text(string control)
        {
            return On(() => Form.Controls[control].Text);
        }

        public bool Enabled(string control)
        {
            return On(() => Form.Controls[control].Enabled);
        }

        /// <summary>The tree as indented lines, one node a line.</summary>
        public string Tree
        {
            get { return On(() => Dump(((TreeView)Form.Controls["treeView1"]).Nodes, "")); }
        }

        /// <summary>
        /// Recursive indenting by two spaces per level, so a root "SkyDrive" with one child "Sample
        /// User" gives "SkyDrive\n  Sample User\n"; a lone root gives "SkyDrive\n".
        /// </summary>
        private static string Dump(TreeNodeCollection nodes, string indent)
        {
            StringBuilder text = new StringBuilder();
            foreach (TreeNode node in nodes)
            {
                text.Append(indent + node.Text + "\n" + Dump(node.Nodes, indent + "  "));
            }
            return text.ToString();
        }

        /// <summary>Clicks a button, then waits until the loading is done and no message box is open.</summary>
        public void Click(string button)
        {
            // BeginInvoke rather than Invoke, because the click may open a modal message box that
            // would block Invoke until the loop below closes it.
            Form.BeginInvoke((Action)(() => ((Button)Form.Controls[button]).PerformClick()));
            // The form's private worker is read by reflection, so the wait below can tell when the
            // loading has finished.
            BackgroundWorker worker = (BackgroundWorker)typeof(frmMain).GetField("getFolders", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
            Until(() =>
            {
                // ToList copies the matches first, because closing a box changes
                // Application.OpenForms while it is being enumerated.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    // Close must run on the thread that owns the box.
                    box.Invoke((Action)box.Close);
                }
                return On(() => !worker.IsBusy && Application.OpenForms.Count == 1);
            });
        }

        private static void Until(Func<bool> done)
        {
            // Checks done before each 50 ms sleep, so a condition already true returns at once;
            // after 15 seconds a TimeoutException fails the test.
            for (DateTime end = DateTime.Now.AddSeconds(15); !done(); Thread.Sleep(50))
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException();
                }
            }
        }

        public void Dispose()
        {
            // Closing the main form ends Main's message loop, which lets the queued start return
            // and set ended.
            Form.Invoke((Action)Form.Close);
            ended.WaitOne();
        }
    }

    public class FormTests : IDisposable
    {
        /// <summary>
        /// The server answers only the host cid-&lt;Cid&gt;.skydrive.live.com, so this value must
        /// match both the server and LIVEID_CID.
        /// </summary>
        private const string Cid = "1a2b3c4d5e6f7a8b";
        /// <summary>
        /// Folders come before files and names sort ordinally, uppercase before lowercase, so
        /// "Track #1.txt" precedes "song list.txt"; folders below the top level are shown with a
        /// leading slash.
        /// </summary>
        private const string SampleTree = "SkyDrive\n  Sample User\n"
            + "    Music\n      Track #1.txt\n      song list.txt\n"
            + "    My Docs\n      /Trip Plans\n        /Maps\n          route.txt\n        day one.txt\n      report.txt\n"
            + "    Shared\n      /Photos\n        cat.txt\n";
        private static string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample");
        private SkyDriveServer server;

        public FormTests()
        {
            // Mono's settings provider reads no .config without an entry assembly, so the home
            // setting that stubs/skydrive.config gives the start is set here; the proxy comes from it.
            Type settings = typeof(frmMain).Assembly.GetType("LiveIDSkyDriveApp.Properties.Settings");
            ((ApplicationSettingsBase)settings.GetProperty("Default").GetValue(null))["SkydriveHome"] = "http://cid-{0}.skydrive.live.com/home.aspx";
            // Started anew for each test and stopped in Dispose, so port 8089 is free again for
            // the next test.
            Serve(sample);
            // Environment variables are process-wide, so they are set again for every test because
            // one test clears LIVEID_CID.
            Environment.SetEnvironmentVariable("LIVEID_USER", "sample@example.com");
            Environment.SetEnvironmentVariable("LIVEID_CID", Cid);
        }

        /// <summary>Starts the SkyDrive stand-in on the port that the test's .config names.</summary>
        private void Serve(string folder)
        {
            // The port must match the proxy port that the program's settings name.
            server = new SkyDriveServer(8089, Cid, "Sample User", folder);
            server.Start();
        }

        public void Dispose()
        {
            // Closing the listener ends the server's accept thread.
            server.Stop();
        }

        [Fact]
        public void StartsNotSignedInWithTheSkyDriveRoot()
        {
            using (RunningApp app = new RunningApp())
            {
                Assert.Equal("Your SkyDrive Public Files & Folders", app.On(() => app.Form.Text));
                Assert.Equal("Not signed in", app.Text("lblInfo"));
                Assert.Equal("&Sign in", app.Text("btnSignIn"));
                Assert.False(app.Enabled("btnCheck"));
                Assert.Equal("SkyDrive\n", app.Tree);
            }
        }

        [Fact]
        public void SignInLoadsEveryPublicFolderAndFile()
        {
            using (RunningApp app = new RunningApp())
            {
                app.Click("btnSignIn");
                // No message box appeared, so neither an error nor the no-folders message was
                // shown.
                Assert.Empty(app.Messages);
                Assert.Equal("Signed in as: sample@example.com", app.Text("lblInfo"));
                Assert.Equal("&Sign Out", app.Text("btnSignIn"));
                Assert.True(app.Enabled("btnCheck"));
                Assert.Equal(SampleTree, app.Tree);
            }
        }

        [Fact]
        public void SignInWithNoAccountSetFails()
        {
            // Null removes the variable, so Authenticate finds no cid and fails.
            Environment.SetEnvironmentVariable("LIVEID_CID", null);
            using (RunningApp app = new RunningApp())
            {
                app.Click("btnSignIn");
                Assert.Equal(new[] { "Authentication failed" }, app.Messages);
                Assert.Equal("Not signed in", app.Text("lblInfo"));
                Assert.Equal("SkyDrive\n", app.Tree);
            }
        }

        [Fact]
        public void RefreshShowsAFolderAddedOnDisk()
        {
            using (RunningApp app = new RunningApp())
            {
                app.Click("btnSignIn");
                // Added after sign-in, so only the refresh can show it; it sorts between "My Docs"
                // and "Shared" because 'M' < 'N' < 'S'.
                string added = Directory.CreateDirectory(Path.Combine(sample, "New Folder")).FullName;
                try
                {
                    app.Click("btnCheck");
                }
                finally
                {
                    // Deleted before asserting so the sample folder is the same for later tests
                    // even if the refresh fails.
                    Directory.Delete(added);
                }
                Assert.Equal(SampleTree.Replace("    Shared\n", "    New Folder\n    Shared\n"), app.Tree);
            }
        }

        [Fact]
        public void SignOutEmptiesTheTree()
        {
            using (RunningApp app = new RunningApp())
            {
                app.Click("btnSignIn");
                // The second click on the same button signs out.
                app.Click("btnSignIn");
                Assert.Equal("Not signed in", app.Text("lblInfo"));
                // After sign-out the text is expected with a capital I, unlike the "&Sign in" at
                // start.
                Assert.Equal("&Sign In", app.Text("btnSignIn"));
                Assert.False(app.Enabled("btnCheck"));
                Assert.Equal("SkyDrive\n", app.Tree);
            }
        }

        [Fact]
        public void AnAccountWithNoPublicFoldersIsTold()
        {
            server.Stop();
            // Music holds only files, so the home page lists no folders and sign-in reports none.
            Serve(Path.Combine(sample, "Music"));
            using (RunningApp app = new RunningApp())
            {
                app.Click("btnSignIn");
                Assert.Equal(new[] { "Sorry, you do not have any public folders to show" }, app.Messages);
                Assert.True(app.Enabled("btnSignIn") && app.Enabled("btnCheck"));
                Assert.Equal("SkyDrive\n", app.Tree);
            }
        }

        [Fact]
        public void AStandInThatIsNotRunningShowsTheError()
        {
            // With nothing listening on the proxy port the request fails, and the error box is
            // expected before the no-folders box.
            server.Stop();
            using (RunningApp app = new RunningApp())
            {
                app.Click("btnSignIn");
                Assert.Equal(2, app.Messages.Count);
                Assert.StartsWith("There was an error: ", app.Messages[0]);
                Assert.Equal("Sorry, you do not have any public folders to show", app.Messages[1]);
                Assert.Equal("SkyDrive\n", app.Tree);
            }
        }

        [Fact]
        public void FoldersWithFilesAndFilesHoldTheirDownloadLinks()
        {
            using (RunningApp app = new RunningApp())
            {
                app.Click("btnSignIn");
                TreeView tree = (TreeView)app.Form.Controls["treeView1"];
                LinkLabel link = (LinkLabel)app.Form.Controls["linkLabel1"];
                // Node 0 is the root and its first child the user; under it the folders are Music,
                // My Docs and Shared.
                TreeNode user = app.On(() => tree.Nodes[0].Nodes[0]);
                string files = "http://public.livefilestore.com/" + Cid + "/";
                // My Docs holds report.txt directly, so its Name is the zip download; Shared holds
                // only the /Photos folder, so its Name stays a browse link.
                Assert.Equal(files + "My Docs.zip?download", app.On(() => user.Nodes[1].Name));
                // Nodes[0] of My Docs is "/Trip Plans", whose Nodes[1] is "day one.txt" after the
                // "/Maps" folder.
                Assert.Equal(files + "My Docs/Trip Plans/day one.txt?download", app.On(() => user.Nodes[1].Nodes[0].Nodes[1].Name));
                Assert.Equal("http://cid-" + Cid + ".skydrive.live.com/browse.aspx/Shared", app.On(() => user.Nodes[2].Name));

                // A Name that is no absolute http(s) URL is not handed to the shell.
                app.On(() =>
                {
                    user.Nodes[2].Name = "browse.aspx/Shared";
                    // OnNodeMouseClick and OnLinkClicked are protected, so reflection raises both
                    // events as a real click would, inside On so they run on the UI thread.
                    typeof(TreeView).GetMethod("OnNodeMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(tree, new object[] { new TreeNodeMouseClickEventArgs(user.Nodes[2], MouseButtons.Left, 1, 0, 0) });
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                    // Returns a value only because On needs a result.
                    return true;
                });
                // An exception from either handler would have come back through Invoke and failed
                // the test before this line.
                Assert.True(app.Enabled("linkLabel1"));
            }
        }
    }
}
