// Stand-in for the MindVision camera SDK's C# wrapper and its cameras, which can't be had here. The
// cameras are listed in the file that MVSDK_CAMERAS names, one a line:
// "friendly name;serial;mono|color;image file", the image's path relative to the list. A frame is
// that camera's image.
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MVSDK
{
	public enum CameraSdkStatus
	{
		CAMERA_STATUS_SUCCESS = 0,
		CAMERA_STATUS_FAILED = -1,
		CAMERA_STATUS_TIME_OUT = -2
	}

	public struct tSdkCameraDevInfo
	{
		public byte[] acFriendlyName;
		public byte[] acSn;
		internal bool bMono;
		internal string sImageFile;
	}

	public struct tSdkFrameHead
	{
		public int iWidth;
		public int iHeight;
		public uint uiMediaType;
	}

	public struct tSdkIspCapacity
	{
		public uint bMonoSensor;
	}

	public struct tSdkResolutionRange
	{
		public int iWidthMax;
		public int iHeightMax;
	}

	public struct tSdkCameraCapbility
	{
		public tSdkIspCapacity sIspCapacity;
		public tSdkResolutionRange sResolutionRange;
	}

	// The state of one open camera.
	internal class Camera
	{
		public tSdkCameraDevInfo Info;
		public double ExposureTime;
		public int AnalogGain;
		public uint AeState;
		public int TriggerMode;
		public int Triggered;
		public int OutIOMode;
		public uint OutIOState;
		public uint IspOutFormat;
	}

	public static class MvApi
	{
		// The standard pixel-format codes of 8-bit grey and of blue-green-red.
		public const uint MONO8 = 17301505u;

		public const uint BGR8 = 35127317u;

		internal static readonly ConcurrentDictionary<int, Camera> Opened = new ConcurrentDictionary<int, Camera>();

		private static int _LastHandle;

		public static string CStrToString(byte[] text)
		{
			int length = Array.IndexOf(text, (byte)0);
			return Encoding.UTF8.GetString(text, 0, length < 0 ? text.Length : length);
		}

		public static CameraSdkStatus CameraEnumerateDevice(out tSdkCameraDevInfo[] cameras)
		{
			string list = Environment.GetEnvironmentVariable("MVSDK_CAMERAS");
			cameras = new tSdkCameraDevInfo[0];
			if (list == null || !File.Exists(list))
			{
				return CameraSdkStatus.CAMERA_STATUS_SUCCESS;
			}
			string folder = Path.GetDirectoryName(Path.GetFullPath(list));
			cameras = File.ReadAllLines(list).Where(line => line.Trim() != "").Select(line => line.Split(';')).Select(parts => new tSdkCameraDevInfo
			{
				acFriendlyName = Encoding.UTF8.GetBytes(parts[0] + "\0"),
				acSn = Encoding.UTF8.GetBytes(parts[1] + "\0"),
				bMono = parts[2] == "mono",
				sImageFile = Path.Combine(folder, parts[3])
			}).ToArray();
			return CameraSdkStatus.CAMERA_STATUS_SUCCESS;
		}

		public static CameraSdkStatus CameraInit(ref tSdkCameraDevInfo info, int paramLoadMode, int team, ref int hCamera)
		{
			// In this stub handles count up from 1 and the open succeeds whatever the info, load
			// mode and team; the SDK's CameraInit opens the device itself and can fail.
			hCamera = Interlocked.Increment(ref _LastHandle);
			Opened[hCamera] = new Camera { Info = info };
			return CameraSdkStatus.CAMERA_STATUS_SUCCESS;
		}

		public static CameraSdkStatus CameraUnInit(int hCamera)
		{
			Camera camera;
			return Status(Opened.TryRemove(hCamera, out camera));
		}

		public static CameraSdkStatus CameraGetEnumInfo(int hCamera, ref tSdkCameraDevInfo info)
		{
			Camera camera = Find(hCamera);
			if (camera != null)
			{
				info = camera.Info;
			}
			return Status(camera != null);
		}

		public static CameraSdkStatus CameraGetCapability(int hCamera, out tSdkCameraCapbility capability)
		{
			Camera camera = Find(hCamera);
			capability = default(tSdkCameraCapbility);
			if (camera != null)
			{
				using (Image image = Image.FromFile(camera.Info.sImageFile))
				{
					capability.sResolutionRange.iWidthMax = image.Width;
					capability.sResolutionRange.iHeightMax = image.Height;
				}
				capability.sIspCapacity.bMonoSensor = camera.Info.bMono ? 1u : 0u;
			}
			return Status(camera != null);
		}

		public static CameraSdkStatus CameraPlay(int hCamera)
		{
			// In this stub starting only checks the handle; in the SDK, CameraPlay starts the
			// camera's image capture.
			return With(hCamera, camera => { });
		}

		public static CameraSdkStatus CameraSetIspOutFormat(int hCamera, uint format)
		{
			return With(hCamera, camera => camera.IspOutFormat = format);
		}

		public static CameraSdkStatus CameraSetExposureTime(int hCamera, double exposureTime)
		{
			return With(hCamera, camera => camera.ExposureTime = exposureTime);
		}

		public static CameraSdkStatus CameraSetAnalogGain(int hCamera, int analogGain)
		{
			return With(hCamera, camera => camera.AnalogGain = analogGain);
		}

		public static CameraSdkStatus CameraSetAeState(int hCamera, uint aeState)
		{
			return With(hCamera, camera => camera.AeState = aeState);
		}

		public static CameraSdkStatus CameraSetTriggerMode(int hCamera, int triggerMode)
		{
			return With(hCamera, camera => camera.TriggerMode = triggerMode);
		}

		public static CameraSdkStatus CameraGetTriggerMode(int hCamera, ref int triggerMode)
		{
			Camera camera = Find(hCamera);
			if (camera != null)
			{
				triggerMode = camera.TriggerMode;
			}
			return Status(camera != null);
		}

		public static CameraSdkStatus CameraSetOutPutIOMode(int hCamera, int ioIndex, int mode)
		{
			// The output index is ignored here, so all outputs share one mode and one state; the
			// SDK sets only the output that ioIndex names.
			return With(hCamera, camera => camera.OutIOMode = mode);
		}

		public static CameraSdkStatus CameraSetIOState(int hCamera, int ioIndex, uint state)
		{
			return With(hCamera, camera => camera.OutIOState = state);
		}

		public static CameraSdkStatus CameraSoftTrigger(int hCamera)
		{
			return With(hCamera, camera => camera.Triggered++);
		}

		public static CameraSdkStatus CameraClearBuffer(int hCamera)
		{
			return With(hCamera, camera => camera.Triggered = 0);
		}

		// Mode 0 always has a frame ready, mode 1 one for each software trigger, and mode 2 none,
		// since no trigger line is driven here.
		public static CameraSdkStatus CameraGetImageBufferPriority(int hCamera, out tSdkFrameHead frameHead, out IntPtr rawBuffer, uint waitTimeMs, uint priority)
		{
			Camera camera = Find(hCamera);
			frameHead = default(tSdkFrameHead);
			rawBuffer = IntPtr.Zero;
			if (camera == null)
			{
				return CameraSdkStatus.CAMERA_STATUS_FAILED;
			}
			if (camera.TriggerMode == 2 || camera.TriggerMode == 1 && camera.Triggered == 0)
			{
				Thread.Sleep((int)waitTimeMs);
				return CameraSdkStatus.CAMERA_STATUS_TIME_OUT;
			}
			if (camera.TriggerMode == 1)
			{
				camera.Triggered--;
			}
			using (Bitmap image = new Bitmap(camera.Info.sImageFile))
			{
				int depth = camera.Info.bMono ? 1 : 3;
				frameHead.iWidth = image.Width;
				frameHead.iHeight = image.Height;
				rawBuffer = Marshal.AllocHGlobal(image.Width * image.Height * depth);
				for (int y = 0; y < image.Height; y++)
				{
					for (int x = 0; x < image.Width; x++)
					{
						Color pixel = image.GetPixel(x, y);
						byte[] bytes = camera.Info.bMono ? new[] { (byte)((pixel.R + pixel.G + pixel.B) / 3) } : new[] { pixel.B, pixel.G, pixel.R };
						Marshal.Copy(bytes, 0, rawBuffer + (y * image.Width + x) * depth, depth);
					}
				}
			}
			return CameraSdkStatus.CAMERA_STATUS_SUCCESS;
		}

		public static CameraSdkStatus CameraImageProcess(int hCamera, IntPtr rawBuffer, IntPtr outBuffer, ref tSdkFrameHead frameHead)
		{
			Camera camera = Find(hCamera);
			if (camera == null)
			{
				return CameraSdkStatus.CAMERA_STATUS_FAILED;
			}
			// The frame is copied unchanged and only its format label is set; the SDK's processing
			// converts the raw frame into the output format chosen with CameraSetIspOutFormat.
			byte[] frame = new byte[frameHead.iWidth * frameHead.iHeight * (camera.Info.bMono ? 1 : 3)];
			Marshal.Copy(rawBuffer, frame, 0, frame.Length);
			Marshal.Copy(frame, 0, outBuffer, frame.Length);
			frameHead.uiMediaType = camera.IspOutFormat == MONO8 ? MONO8 : BGR8;
			return CameraSdkStatus.CAMERA_STATUS_SUCCESS;
		}

		public static CameraSdkStatus CameraReleaseImageBuffer(int hCamera, IntPtr rawBuffer)
		{
			Marshal.FreeHGlobal(rawBuffer);
			return CameraSdkStatus.CAMERA_STATUS_SUCCESS;
		}

		private static Camera Find(int hCamera)
		{
			Camera camera;
			Opened.TryGetValue(hCamera, out camera);
			return camera;
		}

		private static CameraSdkStatus With(int hCamera, Action<Camera> change)
		{
			Camera camera = Find(hCamera);
			if (camera != null)
			{
				change(camera);
			}
			return Status(camera != null);
		}

		private static CameraSdkStatus Status(bool success)
		{
			return success ? CameraSdkStatus.CAMERA_STATUS_SUCCESS : CameraSdkStatus.CAMERA_STATUS_FAILED;
		}
	}
}
