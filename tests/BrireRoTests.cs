/*
 * Tests the tool end to end against the camera and host stubs. Each test first calls UseCameras,
 * which writes a camera list and a small generated image and points MVSDK_CAMERAS at them. It then
 * builds a BrireRo, runs it and checks its RunStatus, its output images, its settings or the
 * stub's record of the open camera in MvApi.Opened. Expected pixels are recomputed with the same
 * Pixel formula that drew the image. Tests that expect a failure run the tool inside
 * ClosingMessageBoxes, so any form it opens is closed and counted instead of blocking.
 */
using Cognex.VisionPro;
using MVSDK;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Xunit;

// The camera list is one per process, and message boxes need one window thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarsaLio.Tests
{
	public class BrireRoTests
	{
		private const string Colour = "Colour cam;C-1;color";

		private const string Mono = "Mono cam;M-2;mono";

		// Writes a camera list whose cameras all show one small image, and points MVSDK_CAMERAS at it.
		private static void UseCameras(int width, params string[] cameras)
		{
			// A new GUID-named folder for each call keeps one test's list and image apart from
			// another's; the image is width by 2 pixels, drawn by Pixel.
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			using (Bitmap image = new Bitmap(width, 2))
			{
				for (int y = 0; y < 2; y++)
				{
					for (int x = 0; x < width; x++)
					{
						image.SetPixel(x, y, Pixel(x, y));
					}
				}
				image.Save(Path.Combine(folder, "frame.png"), ImageFormat.Png);
			}
			File.WriteAllLines(Path.Combine(folder, "cameras.txt"), cameras.Select(camera => camera + ";frame.png"));
			Environment.SetEnvironmentVariable("MVSDK_CAMERAS", Path.Combine(folder, "cameras.txt"));
		}

		private static Color Pixel(int x, int y)
		{
			// Channels grow with x and y, so every pixel differs. For example, Pixel(2, 1) is red
			// 90, green 70 and blue 75, and at width 4 the largest value, red 130, still fits in a
			// byte.
			return Color.FromArgb(10 + 40 * x, 20 + 50 * y, 30 + 15 * (x + y));
		}

		private static byte Read(ICogImage8PixelMemory memory, int x, int y)
		{
			// Rows are offset by the padded stride: at width 3 the stride is 4, so pixel (1, 1) is
			// byte 5 from Scan0.
			return Marshal.ReadByte(memory.Scan0, y * memory.Stride + x);
		}

		// Runs the call while a timer closes each message box it shows; gives how many it closed.
		private static int ClosingMessageBoxes(Action call)
		{
			int closed = 0;
			using (Timer timer = new Timer { Interval = 50 })
			{
				// A Windows Forms timer ticks on the thread that created it, and only while a
				// message loop pumps, so the closing happens while a modal form shown by the call
				// waits.
				timer.Tick += (sender, e) =>
				{
					foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
					{
						box.Close();
						closed++;
					}
				};
				timer.Start();
				call();
			}
			return closed;
		}

		[Fact]
		public void ColourCameraRunGivesRedGreenBluePlanes()
		{
			UseCameras(3, Colour);
			BrireRo tool = new BrireRo();
			tool.Run();
			Assert.Equal(CogToolResultConstants.Accept, tool.RunStatus.Result);
			ICogImage8PixelMemory red, green, blue;
			tool.OutputImageRgb24.Get24PlanarColorPixelMemory(CogImageDataModeConstants.ReadWrite, 0, 0, 0, 0, out red, out green, out blue);
			Color pixel = Pixel(2, 1);
			// The pixel was drawn as Pixel(2, 1), so the red, green and blue planes must hold 90,
			// 70 and 75.
			Assert.Equal(new[] { pixel.R, pixel.G, pixel.B }, new[] { Read(red, 2, 1), Read(green, 2, 1), Read(blue, 2, 1) });
		}

		// Width 4 fills whole rows and is copied in one block; width 3 has padded rows.
		[Theory]
		[InlineData(4)]
		[InlineData(3)]
		public void MonoCameraRunGivesGreyLevels(int width)
		{
			UseCameras(width, Mono);
			BrireRo tool = new BrireRo();
			tool.Run();
			Assert.Equal(CogToolResultConstants.Accept, tool.RunStatus.Result);
			ICogImage8PixelMemory grey = tool.OutputImageGrey8.Get8GreyPixelMemory(CogImageDataModeConstants.ReadWrite, 0, 0, 0, 0);
			for (int y = 0; y < 2; y++)
			{
				for (int x = 0; x < width; x++)
				{
					Color pixel = Pixel(x, y);
					// The expected grey is the integer mean of the channels; at (0, 0) that is (10
					// + 20 + 30) / 3 = 20.
					Assert.Equal((pixel.R + pixel.G + pixel.B) / 3, Read(grey, x, y));
				}
			}
		}

		[Theory]
		[InlineData(0, "", "", "Colour cam/C-1")]
		[InlineData(1, "Mono cam", "", "Mono cam/M-2")]
		[InlineData(2, "", "M-2", "Mono cam/M-2")]
		public void InitMethodChoosesTheCameraAndReadsItBack(int initMethod, string name, string serial, string readBack)
		{
			// Two cameras are listed. Method 0 takes the first, while methods 1 and 2 must find
			// the mono camera by name or by serial, and the run fills in whichever of the two was
			// left empty.
			UseCameras(4, Colour, Mono);
			BrireRo tool = new BrireRo { InitMethod = initMethod, CameraName = name, CameraSn = serial };
			tool.Run();
			Assert.Equal(CogToolResultConstants.Accept, tool.RunStatus.Result);
			Assert.Equal(readBack, tool.CameraName + "/" + tool.CameraSn);
		}

		[Theory]
		[InlineData(false, 0, "")]
		[InlineData(true, 1, "")]
		[InlineData(true, 2, "no such serial")]
		public void CameraThatCannotBeOpenedShowsAMessageAndErrors(bool listed, int initMethod, string chosen)
		{
			UseCameras(4, Colour);
			// With the variable cleared the stub enumerates no cameras, so even method 0 fails; in
			// the other cases the chosen name or serial matches no listed camera.
			if (!listed)
			{
				Environment.SetEnvironmentVariable("MVSDK_CAMERAS", null);
			}
			BrireRo tool = new BrireRo { InitMethod = initMethod, CameraName = chosen, CameraSn = chosen };
			Assert.NotEqual(0, ClosingMessageBoxes(tool.Run));
			Assert.Equal(CogToolResultConstants.Error, tool.RunStatus.Result);
			Assert.Equal(0, tool.CameraHandle);
		}

		[Fact]
		public void SettingsReachTheOpenCamera()
		{
			UseCameras(4, Colour);
			BrireRo tool = new BrireRo { AnalogGain = 2, OutIO0State = 2 };
			tool.Run();
			// The stub keeps the same Camera object while the handle stays open, so later settings
			// can be checked on it.
			Camera camera = MvApi.Opened[tool.CameraHandle];
			// What was set before the camera was open reaches it when it opens.
			Assert.Equal(new object[] { 2, 2u }, new object[] { camera.AnalogGain, camera.OutIOState });
			tool.ExposureTime = 1234.5;
			tool.AnalogGain = 3;
			tool.AutoExposure = true;
			tool.OutIO0Mode = 1;
			tool.OutIO0State = 1;
			// Trigger modes outside 0 to 2 are clamped: -4 reads back as 0, and 9 as 2.
			tool.CameraTriggerMode = -4;
			Assert.Equal(0, tool.CameraTriggerMode);
			tool.CameraTriggerMode = 1;
			// Pending software triggers are planted here; the final expected Triggered of 0 shows
			// that changing the mode cleared them.
			MvApi.Opened[tool.CameraHandle].Triggered = 5;
			tool.CameraTriggerMode = 9;
			Assert.Equal(2, tool.CameraTriggerMode);
			// OutIO0Mode 1 is expected to reach the camera as mode 3, and AutoExposure true as
			// AeState 1.
			Assert.Equal(new object[] { 1234.5, 3, 1u, 3, 1u, 2, 0 }, new object[] { camera.ExposureTime, camera.AnalogGain, camera.AeState, camera.OutIOMode, camera.OutIOState, camera.TriggerMode, camera.Triggered });
		}

		// Mode 1 grabs through a software trigger; mode 2 waits for a hardware line that never fires.
		[Theory]
		[InlineData(1, CogToolResultConstants.Accept)]
		[InlineData(2, CogToolResultConstants.Error)]
		public void TriggerModeDecidesWhetherAFrameComes(int mode, CogToolResultConstants result)
		{
			UseCameras(4, Colour);
			// The first run opens the camera, so the trigger mode is then set on an open camera;
			// the short GrabTimeout keeps the mode 2 case from waiting long.
			BrireRo tool = new BrireRo { GrabTimeout = 20 };
			tool.Run();
			tool.CameraTriggerMode = mode;
			tool.Run();
			Assert.Equal(result, tool.RunStatus.Result);
		}

		[Fact]
		public void ClosingTheCameraLetsTheNextRunOpenItAgain()
		{
			UseCameras(4, Colour);
			BrireRo tool = new BrireRo();
			tool.Run();
			int first = tool.CameraHandle;
			// Setting the handle to 0 closes the camera, and the stub shows this by dropping it
			// from Opened.
			tool.CameraHandle = 0;
			Assert.False(MvApi.Opened.ContainsKey(first));
			tool.Run();
			Assert.Equal(CogToolResultConstants.Accept, tool.RunStatus.Result);
			Assert.True(MvApi.Opened.ContainsKey(tool.CameraHandle));
		}

		[Fact]
		public void EditorScansAndOpensTheChosenCamera()
		{
			UseCameras(4, Colour, Mono);
			BrireRo tool = new BrireRo();
			BrireRoEditV2 editor = (BrireRoEditV2)TypeDescriptor.GetEditor(tool, typeof(Control));
			editor.Subject = tool;
			using (Form form = new Form())
			{
				form.Controls.Add(editor);
				form.Show();
				// The Scan button is the editor's only button; clicking it fills the list with the
				// friendly names in listed order.
				editor.Controls.OfType<Button>().Single().PerformClick();
				ListBox cameras = editor.Controls.OfType<ListBox>().Single();
				Assert.Equal(new object[] { "Colour cam", "Mono cam" }, cameras.Items.Cast<object>());
				cameras.SelectedIndex = 1;
				Assert.Equal("M-2", tool.CameraSn);
				Assert.Same(tool, editor.Controls.OfType<PropertyGrid>().Single().SelectedObject);
			}
		}

		[Fact]
		public void SavedToolComesBackWithItsSerializedSettings()
		{
			BrireRo tool = new BrireRo { InitMethod = 2, CameraName = "Mono cam", CameraSn = "M-2", OutIO0Mode = 1, OutIO0State = 1, CopyTwice = true, ExposureTime = 7 };
			MemoryStream file = new MemoryStream();
			new BinaryFormatter().Serialize(file, tool);
			file.Position = 0;
			BrireRo loaded = (BrireRo)new BinaryFormatter().Deserialize(file);
			// ExposureTime was set to 7 but comes back as 50000, so it is not among the saved
			// fields.
			Assert.Equal(new object[] { 2, "Mono cam", "M-2", 1, 1, true, 50000.0 }, new object[] { loaded.InitMethod, loaded.CameraName, loaded.CameraSn, loaded.OutIO0Mode, loaded.OutIO0State, loaded.CopyTwice, loaded.ExposureTime });
		}

		[Fact]
		public void LastRunRecordHoldsTheOutputImages()
		{
			UseCameras(4, Mono);
			BrireRo tool = new BrireRo();
			tool.Run();
			ICogRecord record = tool.CreateLastRunRecord();
			// With a mono camera the first sub-record holds nothing and the second holds the grey
			// image, which is why the example host shows the first sub-record that has content.
			Assert.Equal(new object[] { null, tool.OutputImageGrey8 }, record.SubRecords.Select(sub => sub.Content));
		}

		[Fact]
		public void CloneCarriesTheSettingsAndTheCameraHandle()
		{
			UseCameras(4, Colour, Mono);
			BrireRo tool = new BrireRo { InitMethod = 2, CameraSn = "M-2", ExposureTime = 800, AnalogGain = 2, OutIO0Mode = 1, CopyTwice = true };
			tool.Run();
			BrireRo copy = (BrireRo)((ICloneable)tool).Clone();
			Assert.Equal(new object[] { 2, "M-2", 800.0, 2, 1, true, tool.CameraHandle }, new object[] { copy.InitMethod, copy.CameraSn, copy.ExposureTime, copy.AnalogGain, copy.OutIO0Mode, copy.CopyTwice, copy.CameraHandle });
			// The copy grabs on the shared camera, which stays open for it when the original lets go.
			tool.CameraHandle = 0;
			copy.Run();
			Assert.Equal(CogToolResultConstants.Accept, copy.RunStatus.Result);
		}
	}
}
