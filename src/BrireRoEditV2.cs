using Cognex.VisionPro;
using MVSDK;
using System;
using System.Windows.Forms;

namespace GarsaLio
{
	// The tool's editor: a scan for cameras, the list of those found, where choosing one opens it,
	// and the tool's settings in a property grid.
	public class BrireRoEditV2 : UserControl
	{
		private readonly ListBox _CameraList = new ListBox { Dock = DockStyle.Top };

		private readonly PropertyGrid _SettingsGrid = new PropertyGrid { Dock = DockStyle.Fill };

		private BrireRo _Subject;

		public BrireRoEditV2()
		{
			Button scanButton = new Button { Text = "Scan", Dock = DockStyle.Top };
			scanButton.Click += ScanButton_Click;
			_CameraList.SelectedIndexChanged += CameraList_SelectedIndexChanged;
			Controls.Add(_SettingsGrid);
			Controls.Add(_CameraList);
			Controls.Add(scanButton);
		}

		public BrireRo Subject
		{
			get { return _Subject; }
			set
			{
				if (_Subject != null)
				{
					_Subject.Changed -= Subject_Changed;
				}
				_Subject = value;
				if (_Subject != null)
				{
					_Subject.Changed += Subject_Changed;
				}
				_SettingsGrid.SelectedObject = value;
			}
		}

		protected override void Dispose(bool disposing)
		{
			// The tool outlives its editor: its later changes, such as the camera closed when it is
			// collected, must not reach the disposed grid.
			if (disposing)
			{
				Subject = null;
			}
			base.Dispose(disposing);
		}

		private void ScanButton_Click(object sender, EventArgs e)
		{
			Subject.ScanCameras();
			_CameraList.Items.Clear();
			foreach (tSdkCameraDevInfo camera in Subject.m_tCameraDevInfoList)
			{
				_CameraList.Items.Add(MvApi.CStrToString(camera.acFriendlyName));
			}
		}

		private void CameraList_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (_CameraList.SelectedIndex >= 0)
			{
				Subject.OpenCameraByIndex(_CameraList.SelectedIndex);
			}
		}

		private void Subject_Changed(object sender, CogChangedEventArgs e)
		{
			_SettingsGrid.Refresh();
		}
	}
}
