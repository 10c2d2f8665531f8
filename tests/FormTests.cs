using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LiveIDSkyDriveApp.Tests
{
    /// <summary>
    /// Starts the program through its own Main on a UI thread and works its window as a user
    /// would. Message boxes are closed as they come, and their texts kept in Messages.
    /// </summary>
    class RunningApp : IDisposable
    {
        public frmMain Form;
        public List<string> Messages = new List<string>();
        private Thread ui;

        public RunningApp()
        {
            ui = new Thread(() => typeof(frmMain).Assembly.EntryPoint.Invoke(null, null));
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Until(() => (Form = Application.OpenForms.OfType<frmMain>().FirstOrDefault()) != null && Form.IsHandleCreated);
        }

        public T On<T>(Func<T> read)
        {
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

        public TreeNode Root
        {
            get { return On(() => ((TreeView)Form.Controls["treeView1"]).Nodes[0]); }
        }

        /// <summary>Clicks a button, then waits until the loading is done and no message box is open.</summary>
        public void Click(string button)
        {
            Form.BeginInvoke((Action)(() => ((Button)Form.Controls[button]).PerformClick()));
            BackgroundWorker worker = (BackgroundWorker)typeof(frmMain).GetField("getFolders", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
            Until(() =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                    box.Invoke((Action)box.Close);
                }
                return On(() => !worker.IsBusy && Application.OpenForms.Count == 1);
            });
        }

        private static void Until(Func<bool> done)
        {
            for (DateTime end = DateTime.Now.AddSeconds(60); !done(); Thread.Sleep(50))
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException();
                }
            }
        }

        public void Dispose()
        {
            Form.Invoke((Action)Form.Close);
            ui.Join();
        }
    }

    public class FormTests
    {
        /// <summary>The tree as indented lines, one node a line.</summary>
        private static string Dump(TreeNode node, string indent = "")
        {
            StringBuilder text = new StringBuilder(indent + node.Text + "\n");
            foreach (TreeNode child in node.Nodes)
            {
                text.Append(Dump(child, indent + "  "));
            }
            return text.ToString();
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
                Assert.Equal("SkyDrive\n", app.On(() => Dump(app.Root)));
                Assert.Equal(1, app.On(() => ((TreeView)app.Form.Controls["treeView1"]).Nodes.Count));
            }
        }
    }
}
