// Stand-in for the vision host Cognex VisionPro, which can't be had here: only the members that the
// tool and the example call, doing the host's part plainly.
using Cognex.VisionPro;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Cognex.VisionPro
{
	public enum CogToolResultConstants
	{
		Accept,
		Error
	}

	[Flags]
	public enum CogRecordUsageConstants
	{
		Configuration = 1,
		Result = 2
	}

	public enum CogImageDataModeConstants
	{
		ReadWrite
	}

	public enum CogSerializationOptionsConstants
	{
		InputImages
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class CogSerializationOptionsAttribute : Attribute
	{
		/// <summary>
		/// The options are ignored here, and the tool base saves tagged fields like any other; in
		/// VisionPro the attribute lets such fields be left out of a save made without those
		/// options.
		/// </summary>
		public CogSerializationOptionsAttribute(CogSerializationOptionsConstants options)
		{
		}
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class CogDefaultToolOutputTerminalAttribute : Attribute
	{
		/// <summary>
		/// Ignored in this stub; VisionPro uses it to offer the named path as a default output of
		/// the tool.
		/// </summary>
		public CogDefaultToolOutputTerminalAttribute(int index, string name, string path)
		{
		}
	}

	public interface ICogRecord
	{
		List<ICogRecord> SubRecords { get; }

		object Content { get; }
	}

	public class CogRecord : ICogRecord
	{
		/// <summary>
		/// Only the content is kept; key, content type, usage and annotation are dropped, whereas
		/// VisionPro's CogRecord keeps them as properties such as RecordKey and Annotation.
		/// </summary>
		public CogRecord(string key, Type contentType, CogRecordUsageConstants usage, bool contentIsTransient, object content, string annotation)
		{
			SubRecords = new List<ICogRecord>();
			Content = content;
		}

		public List<ICogRecord> SubRecords { get; private set; }

		public object Content { get; private set; }
	}

	public interface ICogImage
	{
		Bitmap ToBitmap();
	}

	public interface ICogImage8PixelMemory
	{
		IntPtr Scan0 { get; }

		int Stride { get; }
	}

	// Planes of 8-bit pixels in unmanaged memory, each row padded to a multiple of 4 bytes.
	public abstract class CogImagePlanes : ICogImage
	{
		private readonly IntPtr[] _Planes;

		protected CogImagePlanes(int width, int height, int planes)
		{
			Width = width;
			Height = height;
			Stride = (width + 3) / 4 * 4;
			_Planes = new IntPtr[planes];
			for (int i = 0; i < planes; i++)
			{
				_Planes[i] = Marshal.AllocHGlobal(Stride * height);
			}
		}

		~CogImagePlanes()
		{
			foreach (IntPtr plane in _Planes)
			{
				Marshal.FreeHGlobal(plane);
			}
		}

		public int Width { get; private set; }

		public int Height { get; private set; }

		public int Stride { get; private set; }

		// A region of 0 x 0 is the whole image; the memory stays with the image.
		protected ICogImage8PixelMemory PixelMemory(int plane, int x, int y)
		{
			return new CogPixelMemory { Scan0 = _Planes[plane] + y * Stride + x, Stride = Stride };
		}

		private class CogPixelMemory : ICogImage8PixelMemory
		{
			public IntPtr Scan0 { get; set; }

			public int Stride { get; set; }
		}

		public Bitmap ToBitmap()
		{
			Bitmap bitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
			BitmapData data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
			for (int y = 0; y < Height; y++)
			{
				for (int x = 0; x < Width * 3; x++)
				{
					// Bitmap bytes are blue, green, red; a single grey plane feeds all three.
					int plane = _Planes.Length == 1 ? 0 : 2 - x % 3;
					Marshal.WriteByte(data.Scan0, y * data.Stride + x, Marshal.ReadByte(_Planes[plane], y * Stride + x / 3));
				}
			}
			bitmap.UnlockBits(data);
			return bitmap;
		}
	}

	public class CogImage8Grey : CogImagePlanes
	{
		public CogImage8Grey(int width, int height) : base(width, height, 1)
		{
		}

		public ICogImage8PixelMemory Get8GreyPixelMemory(CogImageDataModeConstants mode, int x, int y, int width, int height)
		{
			return PixelMemory(0, x, y);
		}
	}

	public class CogImage24PlanarColor : CogImagePlanes
	{
		public CogImage24PlanarColor(int width, int height) : base(width, height, 3)
		{
		}

		public void Get24PlanarColorPixelMemory(CogImageDataModeConstants mode, int x, int y, int width, int height, out ICogImage8PixelMemory red, out ICogImage8PixelMemory green, out ICogImage8PixelMemory blue)
		{
			red = PixelMemory(0, x, y);
			green = PixelMemory(1, x, y);
			blue = PixelMemory(2, x, y);
		}
	}

	public class CogChangedEventArgs : EventArgs
	{
		public CogChangedEventArgs(long stateFlags)
		{
			StateFlags = stateFlags;
		}

		public long StateFlags { get; private set; }
	}

	public class CogRunStatus
	{
		public CogToolResultConstants Result { get; set; }

		public string Message { get; set; }
	}
}

namespace Cognex.VisionPro.Implementation
{
	[Serializable]
	public abstract class CogToolBase : ICloneable, ISerializable, IDeserializationCallback
	{
		protected CogToolBase()
		{
		}

		protected CogToolBase(CogToolBase otherTool)
		{
		}

		protected CogToolBase(SerializationInfo info, StreamingContext context)
		{
			foreach (FieldInfo field in SavedFields())
			{
				field.SetValue(this, info.GetValue(field.DeclaringType.Name + "." + field.Name, field.FieldType));
			}
		}

		public event EventHandler<CogChangedEventArgs> Changed;

		public CogRunStatus RunStatus { get; private set; }

		protected void OnChanged(long stateFlags)
		{
			if (Changed != null)
			{
				Changed(this, new CogChangedEventArgs(stateFlags));
			}
		}

		public void Run()
		{
			string message = "";
			CogToolResultConstants result;
			try
			{
				result = InternalRun(ref message);
			}
			catch (Exception e)
			{
				result = CogToolResultConstants.Error;
				message = e.Message;
			}
			RunStatus = new CogRunStatus { Result = result, Message = message };
		}

		public ICogRecord CreateLastRunRecord()
		{
			CogRecord record = new CogRecord("LastRun", GetType(), CogRecordUsageConstants.Result, false, null, "LastRun");
			InternalCreateLastRunRecord(record, 1, 0);
			return record;
		}

		protected abstract CogToolResultConstants InternalRun(ref string message);

		protected abstract void InternalCreateCurrentRecord(ICogRecord newRecord, int currentRecordEnable);

		protected abstract void InternalCreateLastRunRecord(ICogRecord newRecord, int lastRunRecordEnable, int lastRunRecordDiagEnable);

		protected abstract object Clone();

		object ICloneable.Clone()
		{
			return Clone();
		}

		public virtual void OnDeserialization(object sender)
		{
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			foreach (FieldInfo field in SavedFields())
			{
				info.AddValue(field.DeclaringType.Name + "." + field.Name, field.GetValue(this));
			}
		}

		// The instance fields of the tool's own classes, below this one, that are not [NonSerialized].
		private IEnumerable<FieldInfo> SavedFields()
		{
			for (Type type = GetType(); type != typeof(CogToolBase); type = type.BaseType)
			{
				foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (!field.IsNotSerialized)
					{
						yield return field;
					}
				}
			}
		}
	}
}
