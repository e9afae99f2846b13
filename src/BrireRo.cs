/*
 * Wraps one industrial camera as a VisionPro tool that grabs a frame per run and hands it on as a
 * colour or grey output image. The first run with no open camera enumerates devices and opens one
 * by index, name or serial as InitMethod selects. Opening queries the sensor, allocates a
 * max-resolution frame buffer, builds the output image and pushes the stored settings to the
 * device. Each grab fills that buffer through the SDK, then copies it into the image's pixel
 * memory. Tool copies share the open handle through a static use count, so the device closes only
 * when its last user lets go.
 */
using Cognex.VisionPro;
using Cognex.VisionPro.Implementation;
using MVSDK;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace GarsaLio
{
	[Editor(typeof(BrireRoEditV2), typeof(Control)), DesignerCategory(""), Serializable, CogDefaultToolOutputTerminalAttribute(1, "OutputImageGrey8", "OutputImageGrey8"), CogDefaultToolOutputTerminalAttribute(0, "OutputImageRgb24", "OutputImageRgb24")]
	public class BrireRo : CogToolBase
	{
		/// <summary>
		/// Change flags passed to OnChanged, one bit each, starting at 32; SfNextSf is the next
		/// free bit for derived tools.
		/// </summary>
		public const long SfOutputImageRgb24 = 32L;

		public const long SfOutputImageGrey8 = 64L;

		public const long SfInitMethod = 128L;

		public const long SfOutIO0Mode = 256L;

		public const long SfOutIO0State = 512L;

		public const long SfCopyTwice = 1024L;

		public const long SfCameraHandle = 2048L;

		public const long SfExposureTime = 4096L;

		public const long SfAnalogGain = 8192L;

		public const long SfAutoExposure = 16384L;

		public const long SfCameraName = 32768L;

		public const long SfCameraSn = 65536L;

		public const long SfCameraTriggerMode = 131072L;

		public const long SfGrabTimeout = 262144L;

		private const long Sf0 = 32L;

		protected const long SfNextSf = 524288L;

		[NonSerialized]
		public MVSDK.tSdkCameraDevInfo[] m_tCameraDevInfoList;

		protected string _sCameraName = "";

		protected string _sCameraSn = "";

		[NonSerialized]
		private CogImage24PlanarColor _OutputImageRgb24;

		[NonSerialized]
		private CogImage8Grey _OutputImageGrey8;

		[NonSerialized]
		protected ICogImage8PixelMemory[] ChannalArr;

		[NonSerialized]
		public IntPtr _ImageBuffer;

		[NonSerialized]
		protected int _hCamera = 0;

		[NonSerialized]
		protected int _AnalogGain = 8;

		[NonSerialized]
		protected bool _AutoExposure = false;

		[NonSerialized]
		protected int _CameraTriggerMode = 0;

		[NonSerialized]
		protected double _ExposureTime = 50000.0;

		[CogSerializationOptions(CogSerializationOptionsConstants.InputImages)]
		protected bool _CopyTwice = false;

		protected int _OutIO0State;

		protected int _OutIO0Mode;

		protected int _InitMethod;

		[NonSerialized]
		private int iLastWidth;

		[NonSerialized]
		private int iLastHeight;

		[NonSerialized]
		private bool m_bIsMonoCamera;

		[NonSerialized]
		private int _GrabTimeout = 2000;

		// How many tools use each open camera handle, since copies share it.
		private static readonly Dictionary<int, int> _CameraUsers = new Dictionary<int, int>();

		[DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
		public static extern void CopyMemory(IntPtr Destination, IntPtr Source, int Length);

		~BrireRo()
		{
			// Setting the handle to 0 through the property closes the camera, once no copy uses it,
			// and frees the unmanaged buffer when the tool is collected.
			CameraHandle = 0;
		}

		public BrireRo()
		{
		}

		/// <summary>
		/// Copies the stored settings, then calls _CameraInitDetails so the copy has its own buffer
		/// and images and re-applies its settings to the shared device.
		/// </summary>
		public BrireRo(BrireRo otherTool) : base(otherTool)
		{
			_CopyTwice = otherTool._CopyTwice;
			_OutIO0State = otherTool._OutIO0State;
			_OutIO0Mode = otherTool._OutIO0Mode;
			_AutoExposure = otherTool._AutoExposure;
			_AnalogGain = otherTool._AnalogGain;
			_ExposureTime = otherTool._ExposureTime;
			_GrabTimeout = otherTool._GrabTimeout;
			_InitMethod = otherTool._InitMethod;
			_sCameraName = otherTool._sCameraName;
			_sCameraSn = otherTool._sCameraSn;
			// The copy shares the camera handle with the original, so both refer to the same open
			// device, and grabs into its own buffer and images.
			CameraHandle = otherTool._hCamera;
			if (_hCamera > 0)
			{
				// A zero handle means the original had no camera open, so nothing is allocated
				// yet.
				_CameraInitDetails();
			}
		}

		protected BrireRo(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		protected override object Clone()
		{
			return new BrireRo(this);
		}

		public CogImage24PlanarColor OutputImageRgb24
		{
			get { return _OutputImageRgb24; }
		}

		public CogImage8Grey OutputImageGrey8
		{
			get { return _OutputImageGrey8; }
		}

		public int InitMethod
		{
			get { return _InitMethod; }
			set
			{
				if (_InitMethod != value)
				{
					_InitMethod = value;
					OnChanged(SfInitMethod);
				}
			}
		}

		public string CameraName
		{
			get { return _sCameraName; }
			set
			{
				if (_sCameraName != value)
				{
					_sCameraName = value;
					OnChanged(SfCameraName);
				}
			}
		}

		public string CameraSn
		{
			get { return _sCameraSn; }
			set
			{
				if (_sCameraSn != value)
				{
					_sCameraSn = value;
					OnChanged(SfCameraSn);
				}
			}
		}

		public bool CopyTwice
		{
			get { return _CopyTwice; }
			set
			{
				if (_CopyTwice != value)
				{
					_CopyTwice = value;
					OnChanged(SfCopyTwice);
				}
			}
		}

		public int CameraHandle
		{
			get { return _hCamera; }
			set
			{
				if (_hCamera != value)
				{
					// Only a positive handle owns an open camera and the image buffer, so both are
					// freed before the new handle is stored, the camera once no copy uses it. A
					// handle of 0 means nothing is open.
					if (_hCamera > 0)
					{
						if (CountCameraUser(_hCamera, -1) == 0)
						{
							MvApi.CameraUnInit(_hCamera);
						}
						Marshal.FreeHGlobal(_ImageBuffer);
					}
					_hCamera = value;
					if (_hCamera > 0)
					{
						CountCameraUser(_hCamera, 1);
					}
					OnChanged(SfCameraHandle);
				}
			}
		}

		public double ExposureTime
		{
			get { return _ExposureTime; }
			// Unlike most setters here, this one writes to the camera even when the value is
			// unchanged, so it can re-send the stored exposure.
			set
			{
				if (_ExposureTime != value)
				{
					_ExposureTime = value;
					OnChanged(SfExposureTime);
				}
				if (CameraHandle > 0)
				{
					MvApi.CameraSetExposureTime(CameraHandle, _ExposureTime);
				}
			}
		}

		public int AnalogGain
		{
			get { return _AnalogGain; }
			// Like ExposureTime, the gain reaches an open camera on every assignment.
			set
			{
				if (_AnalogGain != value)
				{
					_AnalogGain = value;
					OnChanged(SfAnalogGain);
				}
				if (CameraHandle > 0)
				{
					MvApi.CameraSetAnalogGain(CameraHandle, _AnalogGain);
				}
			}
		}

		public bool AutoExposure
		{
			get { return _AutoExposure; }
			set
			{
				if (_AutoExposure != value)
				{
					_AutoExposure = value;
					OnChanged(SfAutoExposure);
					if (CameraHandle > 0)
					{
						MvApi.CameraSetAeState(CameraHandle, _AutoExposure ? 1u : 0u);
					}
				}
			}
		}

		public int CameraTriggerMode
		{
			get { return _CameraTriggerMode; }
			set
			{
				if (_CameraTriggerMode != value)
				{
					_CameraTriggerMode = value;
					// Out-of-range values are clamped into 0 to 2: assigning 5 stores 2, assigning
					// -1 stores 0. Mode 1 is the one GrabImage soft-triggers; mode 2 also clears
					// frames already queued.
					if (_CameraTriggerMode > 2)
					{
						_CameraTriggerMode = 2;
					}
					if (_CameraTriggerMode < 0)
					{
						_CameraTriggerMode = 0;
					}
					OnChanged(SfCameraTriggerMode);
					if (CameraHandle > 0)
					{
						MvApi.CameraSetTriggerMode(CameraHandle, _CameraTriggerMode);
						if (_CameraTriggerMode == 2)
						{
							MvApi.CameraClearBuffer(_hCamera);
						}
					}
				}
			}
		}

		public int OutIO0Mode
		{
			get { return _OutIO0Mode; }
			set
			{
				if (_OutIO0Mode != value)
				{
					_OutIO0Mode = value;
					OnChanged(SfOutIO0Mode);
					if (CameraHandle > 0)
					{
						// Mode 0 is sent to the SDK as 1 and any other value as 3.
						MvApi.CameraSetOutPutIOMode(CameraHandle, 0, _OutIO0Mode == 0 ? 1 : 3);
					}
				}
			}
		}

		public int OutIO0State
		{
			get { return _OutIO0State; }
			set
			{
				if (_OutIO0State != value)
				{
					_OutIO0State = value;
					OnChanged(SfOutIO0State);
					if (CameraHandle > 0)
					{
						MvApi.CameraSetIOState(CameraHandle, 0, (uint)_OutIO0State);
					}
				}
			}
		}

		public int GrabTimeout
		{
			get { return _GrabTimeout; }
			set
			{
				if (_GrabTimeout != value)
				{
					_GrabTimeout = value;
					OnChanged(SfGrabTimeout);
				}
			}
		}

		public override void OnDeserialization(object sender)
		{
			base.OnDeserialization(sender);
		}

		protected override CogToolResultConstants InternalRun(ref string message)
		{
			// Lazy open: the first run after construction or deserialization finds the handle 0,
			// since it is not saved, and opens a camera.
			if (_hCamera <= 0)
			{
				ScanCameras();
				if (m_tCameraDevInfoList.Length == 0)
				{
					MessageBox.Show("未发现相机！");
					return CogToolResultConstants.Error;
				}
				OpenCamera();
				if (CameraHandle <= 0)
				{
					MessageBox.Show("初始化相机失败！");
					return CogToolResultConstants.Error;
				}
			}
			if (!GrabImage())
			{
				return CogToolResultConstants.Error;
			}
			// Only the output matching the sensor type is flagged as changed.
			OnChanged((m_bIsMonoCamera ? SfOutputImageGrey8 : SfOutputImageRgb24) | 2L);
			return CogToolResultConstants.Accept;
		}

		protected override void InternalCreateCurrentRecord(ICogRecord newRecord, int currentRecordEnable)
		{
		}

		protected override void InternalCreateLastRunRecord(ICogRecord newRecord, int lastRunRecordEnable, int lastRunRecordDiagEnable)
		{
			// Both outputs are recorded, though only one is filled for a given sensor; the other
			// may be null.
			newRecord.SubRecords.Add(new CogRecord("OutputImageRgb24", typeof(CogImage24PlanarColor), CogRecordUsageConstants.Configuration | CogRecordUsageConstants.Result, false, _OutputImageRgb24, "OutputImageRgb24"));
			newRecord.SubRecords.Add(new CogRecord("OutputImageGrey8", typeof(CogImage8Grey), CogRecordUsageConstants.Configuration | CogRecordUsageConstants.Result, false, _OutputImageGrey8, "OutputImageGrey8"));
		}

		/// <summary>
		/// The processed frame is packed at three bytes per pixel with blue first, so each pixel is
		/// split across the red, green and blue planes in reverse order.
		/// </summary>
		protected virtual unsafe void SwiftCopyRgb24(IntPtr ptrSource, int nFrameWidth, int nFrameHeight)
		{
			byte* sourceLine = (byte*)ptrSource.ToPointer();
			byte* redLine = (byte*)ChannalArr[0].Scan0.ToPointer();
			byte* greenLine = (byte*)ChannalArr[1].Scan0.ToPointer();
			byte* blueLine = (byte*)ChannalArr[2].Scan0.ToPointer();
			for (int y = 0; y < nFrameHeight; y++)
			{
				byte* source = sourceLine;
				byte* red = redLine;
				byte* green = greenLine;
				byte* blue = blueLine;
				for (int x = 0; x < nFrameWidth; x++)
				{
					*red++ = source[2];
					*green++ = source[1];
					*blue++ = source[0];
					source += 3;
				}
				// Source rows carry no padding, so a 640-pixel row advances 1920 bytes.
				// Destination rows advance by the stride of plane 0, used for all three planes.
				sourceLine += nFrameWidth * 3;
				int stride = ChannalArr[0].Stride;
				redLine += stride;
				greenLine += stride;
				blueLine += stride;
			}
		}

		protected void SwiftCopyGrey8(IntPtr ptrSource, int nFrameWidth, int nFrameHeight)
		{
			IntPtr destination = ChannalArr[0].Scan0;
			// With no row padding the whole frame is one block: 640 by 480 copies 307200 bytes at
			// once. Otherwise each row is copied and the destination steps by the stride.
			if (ChannalArr[0].Stride == nFrameWidth)
			{
				CopyMemory(destination, ptrSource, nFrameWidth * nFrameHeight);
				return;
			}
			for (int row = 0; row < nFrameHeight; row++)
			{
				CopyMemory(destination, ptrSource, nFrameWidth);
				ptrSource += nFrameWidth;
				destination += ChannalArr[0].Stride;
			}
		}

		/// <summary>
		/// Replaces only the image for the chosen mode and re-fetches its pixel memory, so
		/// ChannalArr always points into the newest output image.
		/// </summary>
		public virtual void InitCaptureEnvironment(bool bMonoMode, int nWidth, int nHeight)
		{
			if (!bMonoMode)
			{
				_OutputImageRgb24 = new CogImage24PlanarColor(nWidth, nHeight);
				ChannalArr = new ICogImage8PixelMemory[3];
				_OutputImageRgb24.Get24PlanarColorPixelMemory(CogImageDataModeConstants.ReadWrite, 0, 0, 0, 0, out ChannalArr[0], out ChannalArr[1], out ChannalArr[2]);
			}
			else
			{
				_OutputImageGrey8 = new CogImage8Grey(nWidth, nHeight);
				ChannalArr = new ICogImage8PixelMemory[1];
				ChannalArr[0] = _OutputImageGrey8.Get8GreyPixelMemory(CogImageDataModeConstants.ReadWrite, 0, 0, 0, 0);
			}
			iLastWidth = nWidth;
			iLastHeight = nHeight;
			m_bIsMonoCamera = bMonoMode;
		}

		protected virtual bool GrabImage()
		{
			CameraSdkStatus status;
			tSdkFrameHead frameHead;
			IntPtr rawBuffer;
			int retries = 3;
			if (_hCamera < 1)
			{
				return false;
			}
			int triggerMode = 0;
			// The mode is read back from the device on every grab rather than taken from the
			// CameraTriggerMode field.
			MvApi.CameraGetTriggerMode(_hCamera, ref triggerMode);
			// Three attempts, each allowed GrabTimeout milliseconds; with the default 2000, a
			// camera that sends nothing can hold a run for about six seconds before it fails.
			while (retries-- != 0)
			{
				if (triggerMode == 1)
				{
					// In mode 1 queued frames are dropped and one frame is requested, so the grab
					// returns an image taken now.
					MvApi.CameraClearBuffer(_hCamera);
					MvApi.CameraSoftTrigger(_hCamera);
				}
				status = MvApi.CameraGetImageBufferPriority(_hCamera, out frameHead, out rawBuffer, (uint)GrabTimeout, 1u);
				if (status == CameraSdkStatus.CAMERA_STATUS_SUCCESS)
				{
					// Processing writes into _ImageBuffer first, so the SDK's raw buffer can be
					// released before the copy into VisionPro memory.
					MvApi.CameraImageProcess(_hCamera, rawBuffer, _ImageBuffer, ref frameHead);
					MvApi.CameraReleaseImageBuffer(_hCamera, rawBuffer);
					if (frameHead.iWidth != iLastWidth || frameHead.iHeight != iLastHeight)
					{
						InitCaptureEnvironment(m_bIsMonoCamera, frameHead.iWidth, frameHead.iHeight);
					}
					// The media type reported by the frame, not the sensor flag, picks the copy
					// routine.
					if (frameHead.uiMediaType == 17301505u)
					{
						SwiftCopyGrey8(_ImageBuffer, frameHead.iWidth, frameHead.iHeight);
					}
					else
					{
						SwiftCopyRgb24(_ImageBuffer, frameHead.iWidth, frameHead.iHeight);
					}
					return true;
				}
			}
			return false;
		}

		// Finalizers run on their own thread, so the count is locked.
		private static int CountCameraUser(int handle, int change)
		{
			lock (_CameraUsers)
			{
				int users;
				_CameraUsers.TryGetValue(handle, out users);
				_CameraUsers[handle] = users + change;
				return users + change;
			}
		}

		public void ScanCameras()
		{
			MvApi.CameraEnumerateDevice(out m_tCameraDevInfoList);
		}

		public bool OpenCamera()
		{
			// Any InitMethod outside 0 to 2 leaves the handle 0, so the assignment below only
			// closes what was open and the call returns false.
			int handle = 0;
			if (InitMethod == 0)
			{
				handle = InitCameraByIndex(0);
			}
			else if (InitMethod == 1)
			{
				if (CameraName == "")
				{
					MessageBox.Show("未指定相机名，无法按名字初始化相机！");
					return false;
				}
				handle = InitCameraByName(CameraName);
			}
			else if (InitMethod == 2)
			{
				if (CameraSn == "")
				{
					MessageBox.Show("未指定相机序列号，无法初序列号始化相机！");
					return false;
				}
				handle = InitCameraBySn(CameraSn);
			}
			// Assigning the handle lets go of a camera that was open before, even when the new
			// open fails.
			CameraHandle = handle;
			if (handle > 0)
			{
				_CameraInitDetails();
			}
			return handle > 0;
		}

		public bool OpenCameraByIndex(int index)
		{
			int handle = InitCameraByIndex(index);
			CameraHandle = handle;
			if (handle > 0)
			{
				_CameraInitDetails();
			}
			return handle > 0;
		}

		private int InitCameraByIndex(int index)
		{
			// Out-of-range indexes, including any index when the scan found nothing, give 0 so the
			// caller treats it as a failed open.
			if (index < 0 || index >= m_tCameraDevInfoList.Length)
			{
				return 0;
			}
			int handle = 0;
			MvApi.CameraInit(ref m_tCameraDevInfoList[index], -1, -1, ref handle);
			return handle;
		}

		private int InitCameraBySn(string sCameraSn)
		{
			int index = 0;
			// Linear search that stops at the first device with this serial; reaching the end
			// means no match and returns 0.
			for (; index < m_tCameraDevInfoList.Length; index++)
			{
				if (MvApi.CStrToString(m_tCameraDevInfoList[index].acSn) == sCameraSn)
				{
					break;
				}
			}
			if (index == m_tCameraDevInfoList.Length)
			{
				return 0;
			}
			int handle = 0;
			MvApi.CameraInit(ref m_tCameraDevInfoList[index], -1, -1, ref handle);
			return handle;
		}

		private int InitCameraByName(string sCameraName)
		{
			int index = 0;
			// Same search as InitCameraBySn but on the friendly name; duplicate names resolve to
			// the first device listed.
			for (; index < m_tCameraDevInfoList.Length; index++)
			{
				if (MvApi.CStrToString(m_tCameraDevInfoList[index].acFriendlyName) == sCameraName)
				{
					break;
				}
			}
			if (index == m_tCameraDevInfoList.Length)
			{
				return 0;
			}
			int handle = 0;
			MvApi.CameraInit(ref m_tCameraDevInfoList[index], -1, -1, ref handle);
			return handle;
		}

		private void _CameraInitDetails()
		{
			tSdkCameraCapbility capability;
			MvApi.CameraGetCapability(_hCamera, out capability);
			bool isMono = capability.sIspCapacity.bMonoSensor != 0u;
			// Sized for the largest frame at one byte per grey pixel or three per colour pixel,
			// plus 1024 spare: a 1280 by 1024 colour sensor gets 3933184 bytes.
			_ImageBuffer = Marshal.AllocHGlobal(capability.sResolutionRange.iWidthMax * capability.sResolutionRange.iHeightMax * (isMono ? 1 : 3) + 1024);
			InitCaptureEnvironment(isMono, capability.sResolutionRange.iWidthMax, capability.sResolutionRange.iHeightMax);
			if (isMono)
			{
				// Mono sensors are set to output this format, the same value GrabImage checks to
				// choose the grey copy.
				MvApi.CameraSetIspOutFormat(_hCamera, 17301505u);
			}
			// Settings saved with the tool or made before the camera was open reach it now.
			MvApi.CameraSetAeState(_hCamera, _AutoExposure ? 1u : 0u);
			MvApi.CameraSetExposureTime(_hCamera, _ExposureTime);
			MvApi.CameraSetAnalogGain(_hCamera, _AnalogGain);
			MvApi.CameraSetOutPutIOMode(_hCamera, 0, _OutIO0Mode == 0 ? 1 : 3);
			MvApi.CameraSetIOState(_hCamera, 0, (uint)_OutIO0State);
			// Streaming starts only after every setting is applied.
			MvApi.CameraPlay(_hCamera);
			tSdkCameraDevInfo devInfo = default(tSdkCameraDevInfo);
			MvApi.CameraGetEnumInfo(_hCamera, ref devInfo);
			// Writing the device's own name and serial back means a later open by name or serial
			// finds this same camera.
			CameraName = MvApi.CStrToString(devInfo.acFriendlyName);
			CameraSn = MvApi.CStrToString(devInfo.acSn);
		}
	}
}
