// Stand-in for the PDFiumCore binding (see Functions.cs): handle and struct types the Rendering part uses.
using System.Runtime.InteropServices;

namespace PDFiumCore;

public sealed class FpdfBitmapT
{
    private FpdfBitmapT(nint instance) => __Instance = instance;
    public nint __Instance { get; }
    internal static FpdfBitmapT? From(nint instance) => instance == 0 ? null : new FpdfBitmapT(instance);
}

public sealed class FpdfClippathT
{
    private FpdfClippathT(nint instance) => __Instance = instance;
    public nint __Instance { get; }
    internal static FpdfClippathT? From(nint instance) => instance == 0 ? null : new FpdfClippathT(instance);
}

public sealed class FpdfDocumentT
{
    private FpdfDocumentT(nint instance) => __Instance = instance;
    public nint __Instance { get; }
    internal static FpdfDocumentT? From(nint instance) => instance == 0 ? null : new FpdfDocumentT(instance);
}

public sealed class FpdfFontT
{
    private FpdfFontT(nint instance) => __Instance = instance;
    public nint __Instance { get; }
    internal static FpdfFontT? From(nint instance) => instance == 0 ? null : new FpdfFontT(instance);
}

public sealed class FpdfGlyphpathT
{
    private FpdfGlyphpathT(nint instance) => __Instance = instance;
    public nint __Instance { get; }
    internal static FpdfGlyphpathT? From(nint instance) => instance == 0 ? null : new FpdfGlyphpathT(instance);
}

public sealed class FpdfPageT
{
    private FpdfPageT(nint instance) => __Instance = instance;
    public nint __Instance { get; }
    internal static FpdfPageT? From(nint instance) => instance == 0 ? null : new FpdfPageT(instance);
}

public sealed class FpdfPageobjectT
{
    private FpdfPageobjectT(nint instance) => __Instance = instance;
    public nint __Instance { get; }
    internal static FpdfPageobjectT? From(nint instance) => instance == 0 ? null : new FpdfPageobjectT(instance);
}

public sealed class FpdfTextpageT
{
    private FpdfTextpageT(nint instance) => __Instance = instance;
    public nint __Instance { get; }
    internal static FpdfTextpageT? From(nint instance) => instance == 0 ? null : new FpdfTextpageT(instance);
}
public enum FPDF_TEXT_RENDERMODE
{
    FPDF_TEXTRENDERMODE_FILL = 0, FPDF_TEXTRENDERMODE_FILL_STROKE = 2, FPDF_TEXTRENDERMODE_INVISIBLE = 3,
}

public static class Delegates
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int Func_int___IntPtr___IntPtr_ulong(nint pThis, nint data, ulong size);
}

/// <summary>A native FS_MATRIX (six floats) in unmanaged memory.</summary>
public sealed class FS_MATRIX_ : IDisposable
{
    public nint __Instance { get; } = Marshal.AllocHGlobal(6 * sizeof(float));
    public FS_MATRIX_() { for (int i = 0; i < 6; i++) Set(i, 0); }
    private float Get(int i) => BitConverter.Int32BitsToSingle(Marshal.ReadInt32(__Instance, i * 4));
    private void Set(int i, float value) => Marshal.WriteInt32(__Instance, i * 4, BitConverter.SingleToInt32Bits(value));
    public float A { get => Get(0); set => Set(0, value); }
    public float B { get => Get(1); set => Set(1, value); }
    public float C { get => Get(2); set => Set(2, value); }
    public float D { get => Get(3); set => Set(3, value); }
    public float E { get => Get(4); set => Set(4, value); }
    public float F { get => Get(5); set => Set(5, value); }
    public void Dispose() => Marshal.FreeHGlobal(__Instance);
}

/// <summary>
/// A native FPDF_FILEWRITE: version, then the WriteBlock callback, whose size is a C unsigned long (64 bits on Linux
/// x64 and arm64). The delegate is kept in a field, so it lives as long as the struct that native code calls through.
/// </summary>
public sealed class FPDF_FILEWRITE_ : IDisposable
{
    private Delegates.Func_int___IntPtr___IntPtr_ulong? writeBlock;
    public nint __Instance { get; } = Marshal.AllocHGlobal(2 * IntPtr.Size);
    public int Version { get => Marshal.ReadInt32(__Instance); set => Marshal.WriteInt32(__Instance, value); }
    public Delegates.Func_int___IntPtr___IntPtr_ulong? WriteBlock
    {
        get => writeBlock;
        set { writeBlock = value; Marshal.WriteIntPtr(__Instance, IntPtr.Size, value is null ? 0 : Marshal.GetFunctionPointerForDelegate(value)); }
    }
    public void Dispose() => Marshal.FreeHGlobal(__Instance);
}
