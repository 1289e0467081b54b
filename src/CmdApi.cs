/*
 * Holds constants for the command-line tool and derives print resolution and platen dimensions
 * from a GTOPTION, with GetPlatenScale multiplying inches by dots per inch.
 */
using System;
using System.Drawing;

class CmdApi
{
	public const String DummyDriver = "Brother GTX-4 FileOutput";	// ドライバ無しプリンタ名
	public const String TargetExt = ".arx4";		// ターゲットファイル拡張子
	public const String KeywordHead = "GTX4";		// GTX-4用であることを示すキーワード

	// gt4jobj.h より引用
	public const int ConfigMMC = 65536;
	public const int ConfigReversal = 131072;

	// 指定した印刷解像度(dpi)を返す
	public static int GetPrintScale(GTOPTION Option)
	{
		return (Option.byResolution == 0) ? 600 : 1200;
	}
	// プラテンサイズ取得(in)
	public static Size GetPlatenSize(GTOPTION Option)
	{
		switch (Option.byPlatenSize)
		{
		case 0:	return new Size(16, 21);
		case 1:	return new Size(16, 18);
		case 3:	return new Size(10, 12);
		case 4:	return new Size( 7,  8);
		}
		// Any byPlatenSize not matched above also falls back to this size.
		return new Size(14, 16);	// 0x02:14x16
	}
	// プラテンサイズ取得(pix)
	public static Size GetPlatenScale(GTOPTION Option)
	{
		int iScale = GetPrintScale(Option);
		Size szPlaten = GetPlatenSize(Option);
		// Example: byResolution 1 with byPlatenSize 0 gives 19200 by 25200 pixels.
		return new Size(szPlaten.Width * iScale, szPlaten.Height * iScale);
	}
};
