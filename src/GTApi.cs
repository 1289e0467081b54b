/*
 * Declares the managed side of calls into a native printer library: a packed structure describing
 * a stored job, and a static class of P/Invoke entry points for option checks, image processing,
 * printing, job file transformations, and status and log queries. Most entry points are bare
 * imports whose int results are returned unchanged, while a few wrappers catch any exception from
 * the native call and turn it into a fixed negative code. Several overloads only fill in a default
 * final argument. Print calls that take a rectangle convert it from width and height to inclusive
 * edge coordinates before passing it on. Image processing works through a handle that OpenPrinter
 * returns and ClosePrinter releases.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;

/// <summary>
/// Mirrors a native structure byte for byte. Pack = 1 removes padding, fields are laid out in
/// declaration order, and each string is an inline ANSI buffer whose length comes from the
/// constants below, so reordering or retyping any field shifts every later field as the native side
/// sees it. Each bool marshals as a 4-byte Win32 BOOL by default, and a string longer than its
/// buffer is truncated.
/// </summary>
[Serializable, StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct GTDATA
{
	public byte byMachineMode;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = GTDATA.JobNameLen)]
	public String szJobName;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = GTDATA.DateTimeLen)]
	public String szDateTime;

	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = GTDATA.PlatenSizeLen)]
	public String szPlatenSize;
	public byte byInk;
	public byte byWInkVer;
	public bool bEcoMode;
	public byte byResolution;
	public byte byHighlight;
	public byte byMask;
	public byte byInkVolume;
	public byte byDoublePrint;
	public byte byTime;
	public int iWhiteness;
	public bool bDivide;
	public byte byDivideSpan;
	public bool bPause;
	public byte byPauseSpan;
	public bool bMaterialBlack;
	public bool bMultiple;
	public bool bTransColor;
	public int colorTrans;
	public byte byTolerance;
	public byte byMinWhite;
	public byte byChoke;
	public byte bySaturation;
	public byte byBrightness;
	public byte byContrast;
	public int iCyanBalance;
	public int iMagentaBalance;
	public int iYellowBalance;
	public int iBlackBalance;
	public bool bUniPrint;
	public int iInkColor;
	public int iInkWhite;
	public int iCopies;

	public const int FileNameLen = 260;
	public const int JobNameLen = 128;
	public const int PlatenSizeLen = 8;
	public const int DateTimeLen = 20;

	/// <summary>
	/// The argument is ignored. new GTDATA(0) gives every field the values below, notably byWInkVer
	/// 1 and empty strings instead of null, whereas default(GTDATA) leaves byWInkVer at 0 and the
	/// strings null.
	/// </summary>
	public GTDATA(int dummy)
	{
		byMachineMode = 0;
		szJobName = "";
		szDateTime = "";
		szPlatenSize = "";
		byInk = 0;
		byWInkVer = 1;
		bEcoMode = false;
		byResolution = 0;
		byHighlight = 0;
		byMask = 0;
		byInkVolume = 0;
		byDoublePrint = 0;
		byTime = 0;
		iWhiteness = 0;
		bDivide = false;
		byDivideSpan = 0;
		bPause = false;
		byPauseSpan = 0;
		bMaterialBlack = false;
		bMultiple = false;
		bTransColor = false;
		colorTrans = 0;
		byTolerance = 0;
		byMinWhite = 0;
		byChoke = 0;
		bySaturation = 0;
		byBrightness = 0;
		byContrast = 0;
		iCyanBalance = 0;
		iMagentaBalance = 0;
		iYellowBalance = 0;
		iBlackBalance = 0;
		bUniPrint = false;
		iInkColor = 0;
		iInkWhite = 0;
		iCopies = 0;
	}
};

/// <summary>
/// The print options that print loads from its XML file and hands to OpenPrinter by value, laid
/// out like GTDATA.
/// </summary>
[Serializable, StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
public struct GTOPTION
{
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = GTDATA.FileNameLen)]
	public String szFileName;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = GTDATA.FileNameLen)]
	public String szTransFile;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = GTDATA.JobNameLen)]
	public String szJobName;
	public byte byPlatenSize;
	public byte byResolution;
	public byte byInk;
	public byte byWInkVer;
	public byte byHighlight;
	public byte byChoke;
	public byte byDoublePrint;
	public byte byTransLayer;
	public bool bPause;
	public bool bDivide;
	public bool bMultiple;
	public bool bUniPrint;
	public int uiReserved1;
	public int uiReserved2;

	/// <summary>
	/// The argument is ignored: empty strings, byWInkVer 1 and every other field 0, as GTDATA(int).
	/// </summary>
	public GTOPTION(int dummy)
	{
		szFileName = "";
		szTransFile = "";
		szJobName = "";
		byPlatenSize = 0;
		byResolution = 0;
		byInk = 0;
		byWInkVer = 1;
		byHighlight = 0;
		byChoke = 0;
		byDoublePrint = 0;
		byTransLayer = 0;
		bPause = false;
		bDivide = false;
		bMultiple = false;
		bUniPrint = false;
		uiReserved1 = 0;
		uiReserved2 = 0;
	}
};

// Flags that Command ORs into GTOPTION.uiReserved1.
public enum GTOPTION1
{
	MMC = CmdApi.ConfigMMC,
	BACK_PAPER = CmdApi.ConfigReversal,
}

// The nType values of ControlPrinter, numbered from 0.
public enum GTCTRL
{
	CIRCULATION,
	AUTOCLEANING,
	PRINTDISABLE,
	PRINTENABLE,
	MENULOCK,
	MENUUNLOCK,
	FLUSH,
}

class GTApi
{
	[DllImport("GTX4Api.dll", EntryPoint="GTX4CheckStatus")]
	static extern int _CheckStatus();
	/// <summary>
	/// Any exception from the native call, for example when the library or its entry point cannot
	/// be loaded, is returned as -2001 instead of being thrown.
	/// </summary>
	public static int CheckStatus()
	{
		try
		{
			return _CheckStatus();
		}
		catch
		{
			return -2001;	// GT_INVALID_MODULE
		}
	}
	[DllImport("GTX4Api.dll", EntryPoint="GTX4GetCustom")]
	public static extern int GetCustom();

	/// <summary>
	/// Callback for EnumPrinters, called once with each printer name. The bool it returns goes back
	/// to the native enumerator.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.StdCall)]
	public delegate bool EnumDelegate([MarshalAs(UnmanagedType.LPTStr)] String szItem);
	[DllImport("GTX4Api.dll", EntryPoint="GTX4EnumPrinters")]
	public static extern int EnumPrinters(EnumDelegate EnumPrinterProc);

	/// <summary>
	/// Option is passed by reference, so the native side can write changes back into the caller's
	/// GTOPTION. CheckOption receives only a copy.
	/// </summary>
	[DllImport("GTX4Api.dll", EntryPoint="GTX4ConfigOption")]
	public static extern int ConfigOption(IntPtr hHandle, ref GTOPTION Option);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4CheckOption")]
	public static extern int CheckOption(GTOPTION Option);

	/// <summary>
	/// On success hHandle receives the handle that ProcessImage, ProcessImage_RGBA and
	/// ProcessBitmap take, and ClosePrinter releases it.
	/// </summary>
	[DllImport("GTX4Api.dll", EntryPoint="GTX4OpenPrinter", CharSet=CharSet.Unicode)]
	public static extern int OpenPrinter(ref IntPtr hHandle, String szPrinter, GTOPTION Option);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4ClosePrinter")]
	public static extern int ClosePrinter(IntPtr hHandle);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4ProcessImage")]
	public static extern int ProcessImage(IntPtr hHandle, Size szBits, byte[] pBits, int iY);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4ProcessImage_RGBA")]
	public static extern int ProcessImage_RGBA(IntPtr hHandle, Size szBits, byte[] pBits, int iY, bool bWhiteConv);
	/// <summary>
	/// Convenience overload that passes false for bWhiteConv.
	/// </summary>
	public static int ProcessImage_RGBA(IntPtr hHandle, Size szBits, byte[] pBits, int iY)
	{
		return ProcessImage_RGBA(hHandle, szBits, pBits, iY, false);
	}

	[DllImport("GTX4Api.dll", EntryPoint="GTX4ProcessBitmap")]
	public static extern int ProcessBitmap(IntPtr hHandle, IntPtr hBitmap, int iY);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4PrintBitmap", CharSet=CharSet.Unicode)]
	static extern int _PrintBitmap(String szPrinter, GTOPTION Option, Rectangle rcImage, IntPtr hBitmap);
	public static int PrintBitmap(String szPrinter, GTOPTION Option, Rectangle rcImage, Bitmap bitmap)
	{
		// Turns width and height into inclusive right and bottom coordinates: for X 100 and Width
		// 50, Width becomes 149. rcImage is a copy, so the caller's rectangle is unchanged.
		rcImage.Width += rcImage.X - 1;
		rcImage.Height += rcImage.Y - 1;
		try
		{
			// GetHbitmap creates a new GDI bitmap handle that the caller owns, so DeleteObject
			// releases it after the native call returns.
			IntPtr hBitmap = bitmap.GetHbitmap();
			int iRet = _PrintBitmap(szPrinter, Option, rcImage, hBitmap);
			DeleteObject(hBitmap);
			return iRet;
		}
		catch
		{
			// Any managed exception, including failure to load the library or to create the bitmap
			// handle, is reported as -1999.
			return -1999;	// GT_UNEXPECTED_ERROR
		}
	}

	[DllImport("GTX4Api.dll", EntryPoint="GTX4PrintFile", CharSet=CharSet.Unicode)]
	static extern int _PrintFile(String szPrinter, GTOPTION Option, Rectangle rcImage, String szFile, bool bWhite);
	public static int PrintFile(String szPrinter, GTOPTION Option, Rectangle rcImage, String szFile)
	{
		// bWhite defaults to false.
		return PrintFile(szPrinter, Option, rcImage, szFile, false);
	}
	public static int PrintFile(String szPrinter, GTOPTION Option, Rectangle rcImage, String szFile, bool bWhite)
	{
		// Same edge conversion as in PrintBitmap.
		rcImage.Width += rcImage.X - 1;
		rcImage.Height += rcImage.Y - 1;
		try
		{
			return _PrintFile(szPrinter, Option, rcImage, szFile, bWhite);
		}
		catch
		{
			return -1999;	// GT_UNEXPECTED_ERROR
		}
	}

	[DllImport("GTX4Api.dll", EntryPoint="GTX4PrintData_AJD", CharSet=CharSet.Unicode)]
	public static extern int PrintData_AJD(String szPrinter, String szArpFile, byte byAutoJobDelete);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4PrintData", CharSet=CharSet.Unicode)]
	public static extern int PrintData(String szPrinter, String szArpFile, String szJobName);
	public static int PrintData(String szPrinter, String szArpFile)
	{
		// A null job name reaches the native side as a null pointer.
		return PrintData(szPrinter, szArpFile, null);
	}

	[DllImport("GTX4Api.dll", EntryPoint="GTX4ExtractData", CharSet=CharSet.Unicode)]
	public static extern int ExtractData(String ArpFile, ref GTDATA Data, String szImgFile, Size szLimit);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4StackData", CharSet=CharSet.Unicode)]
	public static extern int StackData(String szArpFileIn1, String szArpFileIn2, int nWait, String szArpFileOut);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4MergeData", CharSet=CharSet.Unicode)]
	public static extern int MergeData(String szArpFileIn1, String szArpFileIn2, String szArpFileOut);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4SeparateData", CharSet=CharSet.Unicode)]
	public static extern int SeparateData(String szArpFileIn, String szArpFileOut1, String szArpFileOut2);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4ModifyDivide2", CharSet=CharSet.Unicode)]
	public static extern int ModifyDivide2(String szArpFileIn, String szArpFileOut, byte byDivide1, byte byDivide2);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4PolyEData", CharSet=CharSet.Unicode)]
	public static extern int PolyEData(String szArpFileIn, String szArpFileOut, int nType);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4StackData_MMB", CharSet=CharSet.Unicode)]
	public static extern int StackData_MMB(String szArpFileIn1, String szArpFileIn2, int nWait, byte byHighlight, String szArpFileOut);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4ReversalData", CharSet=CharSet.Unicode)]
	public static extern int ReversalData(String szArpFileIn, String szArpFileOut, byte byDoublePrint);


	[DllImport("GTX4Api.dll", EntryPoint="GTX4ControlPrinter", CharSet=CharSet.Unicode)]
	public static extern int ControlPrinter(String szPrinter, int nType);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4GetStatus", CharSet=CharSet.Unicode)]
	public static extern int GetStatus(String szPrinter,
		String szStatFile, String szOptFile, String szMaintFile);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4GetNumber", CharSet=CharSet.Unicode)]
	public static extern int GetNumber(String szPrinter,
		String szDigitFile, String szSerialFile, String szMacFile);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4GetLog", CharSet=CharSet.Unicode)]
	public static extern int GetLog(String szPrinter, String szFile);

	[DllImport("GTX4Api.dll", EntryPoint="GTX4PickLog", CharSet=CharSet.Unicode)]
	public static extern int PickLog(String szLogFile,
		String szPrintFile, String szOperFile, String szMaintFile, long timeStart, long timeEnd);

	/// <summary>
	/// Frees the GDI handle that Bitmap.GetHbitmap creates in PrintBitmap.
	/// </summary>
	[DllImport("gdi32.dll")]
	static extern bool DeleteObject(IntPtr hObject);
};
