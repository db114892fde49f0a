using System;
using System.Runtime.InteropServices;

namespace MELRAVAN.Platform.Linux.Common.ScreenShare
{
/// <summary>
/// Direct P/Invoke to libpipewire-0.3, bound by entry name = the C symbol
/// name.  Struct layouts are the x64 ones.
/// </summary>
internal static class PwInterop
{
	private const string LibPipeWire = "libpipewire-0.3.so.0";
	/// <summary>
	/// The bare "libc" name is left for the runtime's native library probing to resolve.
	/// </summary>
	private const string LibC = "libc";

	// --- pipewire enums / constants ---
	internal const int DirectionInput = 0;        // PW_DIRECTION_INPUT
	internal const int StreamFlagAutoconnect = 1 << 0; // PW_STREAM_FLAG_AUTOCONNECT
	internal const int StreamStateError = -1;
	internal const int StreamStateUnconnected = 0;
	internal const int StreamStateConnecting = 1;
	internal const int StreamStatePaused = 2;
	internal const int StreamStateStreaming = 3;
	internal const uint ParamFormat = 4;
	internal const string KeyNodeTarget = "node.target";
	internal const string KeyMediaType = "media.type";
	internal const string KeyMediaCategory = "media.category";
	internal const string KeyMediaRole = "media.role";
	internal const string KeyNodeDontReconnect = "node.dont-reconnect";

	// --- main loop / context / core ---
	[DllImport(LibPipeWire)]
	internal static extern void pw_init(IntPtr argc, IntPtr argv);

	[DllImport(LibPipeWire)]
	internal static extern IntPtr pw_main_loop_new(IntPtr props);

	[DllImport(LibPipeWire)]
	internal static extern IntPtr pw_main_loop_get_loop(IntPtr loop);

	[DllImport(LibPipeWire)]
	internal static extern int pw_main_loop_run(IntPtr loop);

	[DllImport(LibPipeWire)]
	internal static extern int pw_main_loop_quit(IntPtr loop);

	[DllImport(LibPipeWire)]
	internal static extern void pw_main_loop_destroy(IntPtr loop);

	[DllImport(LibPipeWire)]
	internal static extern IntPtr pw_context_new(
		IntPtr mainLoop, IntPtr props, nuint userDataSize);

	[DllImport(LibPipeWire)]
	internal static extern void pw_context_destroy(IntPtr context);

	[DllImport(LibPipeWire)]
	internal static extern IntPtr pw_context_connect_fd(
		IntPtr context, int fd, IntPtr properties, nuint userDataSize);

	[DllImport(LibPipeWire)]
	internal static extern IntPtr pw_context_connect(
		IntPtr context, IntPtr properties, nuint userDataSize);

	[DllImport(LibPipeWire)]
	internal static extern int pw_core_disconnect(IntPtr core);

	[DllImport(LibPipeWire)]
	internal static extern IntPtr pw_properties_new(IntPtr nullFirstKey);

	[DllImport(LibPipeWire, CharSet = CharSet.Ansi)]
	internal static extern int pw_properties_set(
		IntPtr properties, string key, string value);

	// --- stream ---
	[DllImport(LibPipeWire, CharSet = CharSet.Ansi)]
	internal static extern IntPtr pw_stream_new(
		IntPtr core, string name, IntPtr props);

	[DllImport(LibPipeWire)]
	internal static extern void pw_stream_add_listener(
		IntPtr stream, IntPtr listener, IntPtr events, IntPtr data);

	[DllImport(LibPipeWire)]
	internal static extern int pw_stream_connect(
		IntPtr stream, int direction, uint targetId, int flags,
		IntPtr[] parameters, uint parameterCount);

	[DllImport(LibPipeWire)]
	internal static extern int pw_stream_update_params(
		IntPtr stream, IntPtr[] parameters, uint parameterCount);

	[DllImport(LibPipeWire)]
	internal static extern IntPtr pw_stream_dequeue_buffer(IntPtr stream);

	[DllImport(LibPipeWire)]
	internal static extern int pw_stream_queue_buffer(IntPtr stream, IntPtr buffer);

	[DllImport(LibPipeWire)]
	internal static extern void pw_stream_destroy(IntPtr stream);

	// --- libc ---
	[DllImport(LibC, SetLastError = true)]
	internal static extern int close(int fd);

	/// <summary>
	/// Walks the spa_buffer's meta array and returns the data of the first meta
	/// of type <paramref name="metaType"/>, reporting its size via
	/// <paramref name="size"/>; <see cref="IntPtr.Zero"/> and 0 when absent.
	/// </summary>
	internal static IntPtr FindMeta(IntPtr spaBuffer, uint metaType, out uint size)
	{
		size = 0;
		if (spaBuffer == IntPtr.Zero)
		{
			return IntPtr.Zero;
		}

		SpaBuffer buffer = Marshal.PtrToStructure<SpaBuffer>(spaBuffer);
		if (buffer.Metas == IntPtr.Zero)
		{
			return IntPtr.Zero;
		}

		int metaSize = Marshal.SizeOf<SpaMeta>();
		for (uint i = 0; i < buffer.MetaCount; i++)
		{
			// The metas form a contiguous array, so entry i is found at Metas + i *
			// sizeof(SpaMeta), which is 16 bytes on x64; for example i = 2 is at offset 32.
			SpaMeta meta = Marshal.PtrToStructure<SpaMeta>(buffer.Metas + (int)(i * metaSize));
			if (meta.Type == metaType)
			{
				size = meta.Size;
				return meta.Data;
			}
		}

		return IntPtr.Zero;
	}

	/// <summary>pw_buffer — only the head fields are read.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct PwBuffer
	{
		internal IntPtr Buffer;
		internal IntPtr UserData;
		internal ulong Size;
		internal ulong Requested;
		internal ulong Time;
	}

	/// <summary>
	/// pw_stream_events — a table of C function pointers.  Unused callbacks
	/// stay <see cref="IntPtr.Zero"/>.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 96)]
	internal struct PwStreamEvents
	{
		/// <summary>
		/// The version written to VersionField tells PipeWire which callbacks the table holds.
		/// </summary>
		internal const uint Version = 2;

		[FieldOffset(0)]  internal uint VersionField;
		[FieldOffset(8)]  internal IntPtr Destroy;
		[FieldOffset(16)] internal IntPtr StateChanged;
		[FieldOffset(24)] internal IntPtr ControlInfo;
		[FieldOffset(32)] internal IntPtr IoChanged;
		[FieldOffset(40)] internal IntPtr ParamChanged;
		[FieldOffset(48)] internal IntPtr AddBuffer;
		[FieldOffset(56)] internal IntPtr RemoveBuffer;
		[FieldOffset(64)] internal IntPtr Process;
		[FieldOffset(72)] internal IntPtr Drained;
		[FieldOffset(80)] internal IntPtr Command;
		[FieldOffset(88)] internal IntPtr TriggerDone;
	}

	// --- spa structs (x64) ---

	/// <summary>spa_buffer (spa/buffer/buffer.h) — only the meta array header is read.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SpaBuffer
	{
		internal uint MetaCount;
		internal uint DataCount;
		internal IntPtr Metas;
		internal IntPtr Datas;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct SpaMeta
	{
		internal uint Type;
		internal uint Size;
		internal IntPtr Data;
	}

	/// <summary>
	/// spa_meta_bitmap — the header a cursor meta's bitmap offset points at.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SpaMetaBitmap
	{
		internal uint Format;      // SPA_VIDEO_FORMAT_* (BGRA = 12)
		internal uint Width;
		internal uint Height;
		/// <summary>
		/// A negative stride means the rows are stored bottom-up.
		/// </summary>
		internal int Stride;       // bytes per row, possibly negative
		/// <summary>
		/// The offset counts from the start of this struct, not from the meta data or the buffer.
		/// </summary>
		internal uint Offset;      // pixel data offset relative to this struct
	}

	/// <summary>spa_meta_cursor.</summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SpaMetaCursor
	{
		/// <summary>
		/// An Id of 0 means this buffer carries no cursor update, so the remaining fields are not
		/// meaningful.
		/// </summary>
		internal uint Id;           // == 0 — no cursor this buffer
		internal uint Flags;
		internal int PositionX;
		internal int PositionY;
		internal int HotspotX;
		internal int HotspotY;
		internal uint BitmapOffset;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct SpaMetaRegion
	{
		internal int X;
		internal int Y;
		internal uint Width;
		internal uint Height;
	}
}
}
