// The vision host's part: creates the tool or loads it from the file named on the command line,
// shows its editor with a Run button, the run's result and the last run's image, and saves the tool
// to that file on closing.
using Cognex.VisionPro;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

namespace GarsaLio.Example
{
	internal static class Program
	{
		[STAThread]
		private static void Main(string[] args)
		{
			string file = args[0];
			BrireRo tool = new BrireRo();
			if (File.Exists(file))
			{
				using (FileStream stream = File.OpenRead(file))
				{
					tool = (BrireRo)new BinaryFormatter().Deserialize(stream);
				}
			}
			Control editor = (Control)TypeDescriptor.GetEditor(tool, typeof(Control));
			editor.GetType().GetProperty("Subject").SetValue(editor, tool);
			editor.Dock = DockStyle.Fill;
			Button run = new Button { Text = "Run", Dock = DockStyle.Top };
			Label status = new Label { Dock = DockStyle.Top };
			PictureBox picture = new PictureBox { Dock = DockStyle.Right, Width = 320, SizeMode = PictureBoxSizeMode.Zoom };
			Form window = new Form { Text = "BrireRo", Width = 800, Height = 600 };
			window.Controls.AddRange(new Control[] { editor, picture, status, run });
			run.Click += (sender, e) =>
			{
				tool.Run();
				status.Text = tool.RunStatus.Result + " " + tool.RunStatus.Message;
				ICogRecord image = tool.CreateLastRunRecord().SubRecords.FirstOrDefault(record => record.Content != null);
				picture.Image = image == null ? null : ((ICogImage)image.Content).ToBitmap();
			};
			window.FormClosed += (sender, e) =>
			{
				using (FileStream stream = File.Create(file))
				{
					new BinaryFormatter().Serialize(stream, tool);
				}
			};
			Application.Run(window);
		}
	}
}
