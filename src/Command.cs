/*
 * Turns a parsed command line into one printer or print-data operation. Run parses the arguments
 * into the shared Arguments object. The Check method chosen by the command word then validates the
 * keys and writes normalised values back, such as a host name given with N becoming an IP address
 * under P. Only after that does the matching Execute method read those values and call GTApi.
 * Every stage returns an int where a negative value means failure and stops the chain: parse
 * errors move into the -3000 range, validation gives -3xxx or -4xxx, and print helpers pass on
 * GTApi codes or their own -1xxx and -2xxx values. PRINT is the largest path: it loads options
 * from XML, sizes and places the image, picks one of four print variants, converts the PNG with
 * GDI+ colour matrices and hands it to GTApi in 600-row bands.
 */
using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Diagnostics;
using System.Drawing.Imaging;

internal class Command
{
    /// <summary>
    /// Holds the parsed arguments for one Run. Check methods overwrite entries such as P, so each
    /// Execute method depends on its Check having run first on this same instance.
    /// </summary>
    private Arguments paser;

    public Command()
    {
        paser = new Arguments();
    }

    public int Run(string[] args)
    {
        int result = 0;
        // A negative parse code is shifted into the -3000 range, so a parse result of -5 is
        // returned as -3005 and neither Check nor Execute runs.
        if ((result = paser.Parse(args)) < 0) result -= 3000;

        if (result >= 0) result = Check();
        // Execute runs only when Check returned zero or more, because it reads values that Check
        // resolved, such as P copied or resolved from N.
        if (result >= 0) result = Execute();

        return result;
    }

    private int Check()
    {
        // The unnamed key holds the command word. With no command word, the run succeeds and does
        // nothing only if AllowKeys accepts the empty key alone; otherwise it returns -3001.
        if (paser[""].IsNullOrEmpty())
        {
            if (paser.AllowKeys(""))
                return 0;
            return -3001;
        }

        // Command words are matched case-insensitively through ToUpper. All seven control commands
        // share CheckControl because they differ only in the GTCTRL code sent later. An unknown
        // word gives -3002.
        switch (paser[""].ToUpper())
        {
            case "PRINT":
                return CheckPrint();
            case "SEND":
                return CheckSend();
            case "EXTRACT":
                return CheckExtract();
            case "MERGE":
                return CheckMerge();
            case "SEPARATE":
                return CheckSeparate();
            case "CIRCULATION":
                return CheckControl();
            case "AUTOCLEANING":
                return CheckControl();
            case "PRINTDISABLE":
                return CheckControl();
            case "PRINTENABLE":
                return CheckControl();
            case "MENULOCK":
                return CheckControl();
            case "MENUUNLOCK":
                return CheckControl();
            case "FLUSH":
                return CheckControl();
            case "STATUS":
                return CheckStatus();
            case "NUMBER":
                return CheckNumber();
            case "GETLOG":
                return CheckGetLog();
            case "PICKLOG":
                return CheckPickLog();
            case "PRINTSTART":
                return CheckStart();
            default:
                return -3002;
        }
    }

    private int Execute()
    {
        // This matches the empty-command case that Check let through, so nothing is executed and 0
        // is returned.
        if (paser[""].IsNullOrEmpty())
            return 0;

        switch (paser[""].ToUpper())
        {
            case "PRINT":
                return ExecutePrint();
            case "SEND":
                return ExecuteSend();
            case "EXTRACT":
                return ExecuteExtract();
            case "MERGE":
                return ExecuteMerge();
            case "SEPARATE":
                return ExecuteSeparate();
            case "CIRCULATION":
                // Each control command passes its own GTCTRL value, cast to int, to
                // ExecuteControl.
                return ExecuteControl((int)GTCTRL.CIRCULATION);
            case "AUTOCLEANING":
                return ExecuteControl((int)GTCTRL.AUTOCLEANING);
            case "PRINTDISABLE":
                return ExecuteControl((int)GTCTRL.PRINTDISABLE);
            case "PRINTENABLE":
                return ExecuteControl((int)GTCTRL.PRINTENABLE);
            case "MENULOCK":
                return ExecuteControl((int)GTCTRL.MENULOCK);
            case "MENUUNLOCK":
                return ExecuteControl((int)GTCTRL.MENUUNLOCK);
            case "FLUSH":
                return ExecuteControl((int)GTCTRL.FLUSH);
            case "STATUS":
                return ExecuteStatus();
            case "NUMBER":
                return ExecuteNumber();
            case "GETLOG":
                return ExecuteGetLog();
            case "PICKLOG":
                return ExecutePickLog();
            case "PRINTSTART":
                return ExecuteStart();
            default:
                return -3003;
        }
    }

    /// <summary>
    /// Checks PRINT in a fixed order and returns the code of the first rule that fails. On success,
    /// P holds a printer name, an IP address or CmdApi.DummyDriver.
    /// </summary>
    private int CheckPrint()
    {
        if (!paser.AllowKeys("", "X", "I", "A", "AW", "AC", "P", "N", "L", "O", "S", "R", "W", "D", "MMB", "MMC", "POLY", "REVERSAL"))
            return -3101;

        if (!paser["X"].IsFileExist())
            return -3102;

        if (!paser["I"].IsFileExist(".png"))
            return -3103;

        // P and N are two ways of naming the same printer, so giving both is rejected.
        if (paser["P"].IsExist() && paser["N"].IsExist())
            return -3104;

        // Let p mean P or N is present and f mean A, AW or AC is present. The expression is true
        // exactly when p equals f. With both P and A, false ^ true is true, which fails. With
        // neither, true ^ false is true, which also fails. So exactly one of printer or file
        // output is allowed.
        if (!(paser["P"].IsExist() || paser["N"].IsExist()) ^
            (paser["A"].IsExist() || paser["AW"].IsExist() || paser["AC"].IsExist()))
            return -3104;

        if (paser["P"].IsExist())
        {
            if (!paser["P"].IsPrinter() && !paser["P"].IsIPAddress())
                return -3105;
        }
        else if (paser["N"].IsExist())
        {
            // An IP address is copied into P, and a host name is resolved by ToIPAddress and
            // stored in P, so later code reads only P.
            if(paser["N"].IsIPAddress())
                paser["P"] = paser["N"];

            else if(paser["N"].IsHostName())
                paser["P"] = paser["N"].ToIPAddress();

            else
                return -3118;
        }
        else    // A,AW,ACに着いて
        {
            if (paser["A"].IsExist() && !paser["A"].IsFilePath())
                return -3106;

            if (paser["AW"].IsExist() && !paser["AW"].IsFilePath())
                return -3113;

            if (paser["AC"].IsExist() && !paser["AC"].IsFilePath())
                return -3114;

            // File output goes through CmdApi.DummyDriver as the printer name. A, AW and AC are
            // only checked here as valid paths and need not exist.
            paser["P"] = CmdApi.DummyDriver;
        }

        // L places the image absolutely, while O offsets it from the centred position, so the two
        // exclude each other.
        if (paser["L"].IsExist() && paser["O"].IsExist())
            return -3116;
        
        // L accepts either an eight-digit number, later split into two four-digit halves, or the
        // point form read by ToPoint.
        if (paser["L"].IsExist() && !paser["L"].IsInteger(8) && !paser["L"].IsPoint())
            return -3107;

        if (paser["O"].IsExist() && !paser["O"].IsPoint())
            return -3117;

        // Exactly one size source is required: S for an explicit size or R for a ratio of the
        // image's own size.
        if (paser["S"].IsExist() == paser["R"].IsExist())
            return -3108;

        if (paser["S"].IsExist())
        {
            if (!paser["S"].IsInteger(8))
                return -3109;
        }
        else
        {
            if (!paser["R"].IsInteger(4))
                return -3110;
        }

        if (!paser["W"].IsBoolean())
            return -3111;

        if (paser["D"].IsExist() && !paser["D"].IsInteger())
            return -3112;

        // Each of the four mode switches counts 1 when true. More than one is rejected with -3115,
        // and none selects plain printing.
        if ((paser["MMB"].ToBoolean() ? 1 : 0) +
            (paser["MMC"].ToBoolean() ? 1 : 0) +
            (paser["POLY"].ToBoolean() ? 1 : 0) +
            (paser["REVERSAL"].ToBoolean() ? 1 : 0) > 1)
            return -3115;

        return 0;
    }

    private int ExecutePrint()
    {
        var szPrinter = paser["P"];

        // オプションをXMLファイルから取得
        var szXMLPath = paser["X"].ToFilePath();
        var Option = new GTOPTION(0);

        // The options are loaded from the XML before anything else, because later steps change
        // fields such as szFileName, byChoke and uiReserved1 on top of them.
        if (!Utility.LoadXML(szXMLPath, ref Option))
            return -3201;

        // ファイル名
        var szFileName = paser["A"].ToFilePath();
        var szFileName2 = paser["AW"].ToFilePath();
        var szFileName3 = paser["AC"].ToFilePath();

        // When only split outputs (AW and/or AC) are requested, the combined data still has to be
        // produced. It goes to a temporary file, which is separated and deleted at the end.
        if (szFileName == null && (szFileName2 != null || szFileName3 != null))
            Option.szFileName = Path.GetTempFileName();
        else
            Option.szFileName = szFileName;

        // ジョブ名を設定する
        var asm = Assembly.GetExecutingAssembly();
        var info = FileVersionInfo.GetVersionInfo(asm.Location);

        var szImageFile = paser["I"].ToFilePath();
        Option.szJobName = Path.GetFileName(szImageFile);
        Option.uiReserved1 = 0x05;
        Option.uiReserved2 = info.FileMajorPart << 24 |
                             info.FileMinorPart << 16 |
                             info.FileBuildPart << 8 |
                             info.FilePrivatePart;

        // 印刷用スケールを取得する
        var nScale = CmdApi.GetPrintScale(Option);

        // 回転角度
        var angle = paser["D"].ToInteger() * Math.PI / 180.0;

        // 画像とカット台座の生成
        Rectangle rcImage = new Rectangle();
        // The D angle has already been converted from degrees to radians above. The image
        // rectangle is built unrotated here; rotation is applied later when the cutout is
        // computed.
        if (paser["S"].IsExist())
        {
            // Multiplying before dividing keeps integer precision. With nScale 1200 and a first
            // half of 2540, the width is 1200 * 2540 / 254 = 12000.
            rcImage.Width = nScale * paser["S"].ToInteger(0, 4) / 254;    // mmをストローク単位に変換
            rcImage.Height = nScale * paser["S"].ToInteger(4, 4) / 254;
        }
        else
        {
            // Any failure while opening the image to read its size is reported as -3202.
            try
            {
                // R is in thousandths, so 1000 keeps the size unchanged. The image's own DPI turns
                // pixels into inches before scaling by nScale. For example, 600 px at 300 dpi with
                // R 1000 and nScale 1200 gives 2400.
                var zoom = (double)paser["R"].ToInteger() / 1000;
                var image = Image.FromFile(szImageFile);
                rcImage.Width = (int)(nScale * zoom * image.Width / image.HorizontalResolution);
                rcImage.Height = (int)(nScale * zoom * image.Height / image.VerticalResolution);
                image.Dispose();
            }
            catch
            {
                return -3202;
            }
        }

        if (paser["L"].IsExist())
        {
            if (paser["L"].IsInteger(8))
            {
                // The eight-digit form of L is split into X and Y halves and converted with the
                // same scale as S.
                rcImage.X = nScale * paser["L"].ToInteger(0, 4) / 254;
                rcImage.Y = nScale * paser["L"].ToInteger(4, 4) / 254;
            }
            else
            {
                var point = paser["L"].ToPoint().Value;
                rcImage.X = nScale * point.X / 254;
                rcImage.Y = nScale * point.Y / 254;
            }
        }
        else
        {
            // Without L, the image is centred horizontally on the platen: ox is half the spare
            // width. A platen 4000 wide and an image 3000 wide give ox 500.
            var size = CmdApi.GetPlatenScale(Option);
            var ox = (size.Width - rcImage.Width) / 2;

            if (paser["O"].IsExist())
            {
                var point = paser["O"].ToPoint().Value;
                rcImage.X = nScale * point.X / 254 + ox;
                // O is added to the centred X, but its Y is measured from the platen top, not from
                // any centre.
                rcImage.Y = nScale * point.Y / 254;
            }
            else
            {
                // With no position given, the rotated bounding box is computed first. The image is
                // then moved down by its top edge so the rotated picture starts at row 0.
                var rcCutout = PointsExtensions.RectangleF(PointsExtensions.RotatesAtCenter(rcImage, angle)).Spread();
                rcImage.X = ox;
                rcImage.Y = -rcCutout.Top;
            }
        }

        // ミラー印刷を実行する
        bool bWhite = paser["W"].ToBoolean();
        bool bReversal = paser["REVERSAL"].ToBoolean();
        bool bPolyE = paser["POLY"].ToBoolean();
        bool bMirrorB = paser["MMB"].ToBoolean();
        // MMC is printed through the MMB path, with choke raised by 4 and the MMC flag set in
        // uiReserved1.
        if (paser["MMC"].ToBoolean())
        {
            bMirrorB = true;
            Option.byChoke += 0x04;
            Option.uiReserved1 |= (int)GTOPTION1.MMC;
        }

        int result = 0;
        // CheckPrint allows at most one mode, so only MMC reaches this chain with two flags set,
        // and it takes the MMB branch.
        if (bReversal)
        {
            result = PrintFile_Reversal(szPrinter, Option, rcImage, szImageFile, bWhite, angle);
        }
        else if (bPolyE)
        {
            result = PrintFile_Poly(szPrinter, Option, rcImage, szImageFile, bWhite, angle);
        }
        else if (bMirrorB)
        {
            result = PrintFile_MMB(szPrinter, Option, rcImage, szImageFile, bWhite, angle);
        }
        else
        {
            result = PrintFile(szPrinter, Option, rcImage, szImageFile, bWhite, angle);
        }

        if (result < 0)
            return result;

        // 分割出力
        if (szFileName2 == null && szFileName3 == null)
            return result;

        // Splitting reads the combined data from Option.szFileName, which is either the A path or
        // the temporary file chosen earlier. Any output that was not requested goes to a temporary
        // file.
        var szFileName1 = Option.szFileName;
        var szBothFile = szFileName2 != null ? szFileName2 : Path.GetTempFileName();
        var szColorFile = szFileName3 != null ? szFileName3 : Path.GetTempFileName();
        result = GTApi.SeparateData(szFileName1, szBothFile, szColorFile);

        // Only files created by this method are deleted, so user-named A, AW and AC outputs stay.
        // SeparateData's code becomes the returned result.
        if (szFileName3 == null)
            File.Delete(szColorFile);

        if (szFileName2 == null)
            File.Delete(szBothFile);

        if (szFileName == null)
            File.Delete(szFileName1);

        return result;
    }

    /// <summary>
    /// Requires the pause option (otherwise -1119) and sets BACK_PAPER, which makes PrintFile
    /// mirror the image. Ink other than 2 prints directly. Ink 2 renders to a temporary file,
    /// transforms it with ReversalData using byDoublePrint, and then either sends it to the printer
    /// or copies it over the requested output.
    /// </summary>
    private int PrintFile_Reversal(string szPrinter, GTOPTION Option, Rectangle rcImage, string szFile, bool bWhite, double angle)
    {
        // 一時停止していない
        if (!Option.bPause)
            return -1119;

        // ただいま原稿裏面の印刷を行っています
        Option.uiReserved1 |= (int)GTOPTION1.BACK_PAPER;

        int result;
        if (Option.byInk != 2)
        {
            result = PrintFile(szPrinter, Option, rcImage, szFile, bWhite, angle);
        }
        else
        {
            string tmp1 = Path.GetTempFileName(), tmp2 = Path.GetTempFileName();
            string szFileName = Option.szFileName;
            
            Option.szFileName = tmp1;
            result = PrintFile(CmdApi.DummyDriver, Option, rcImage, szFile, bWhite, angle);
            if (result < 0) return result;

            result = GTApi.ReversalData(tmp1, tmp2, Option.byDoublePrint);
            if (result < 0) return result;

            // A null file name means printer output was chosen. The job is sent under its name, or
            // "No Name" when the name is empty.
            if (szFileName == null)
                result = GTApi.PrintData(szPrinter, tmp2, Option.szJobName.IsNullOrEmpty() ? "No Name" : Option.szJobName);
            else
                File.Copy(tmp2, szFileName, true);

            File.Delete(tmp1);
            File.Delete(tmp2);
        }

        return result;
    }

    /// <summary>
    /// Rejects unsupported options with distinct codes before any temporary file is created. It
    /// then renders a base print with highlight 5 to a temporary file, converts it with PolyEData,
    /// and prints or copies the result.
    /// </summary>
    private int PrintFile_Poly(string szPrinter, GTOPTION Option, Rectangle rcImage, string szFile, bool bWhite, double angle)
    {
        // インク指定が白以外
        if (!Option.byInk.BelongTo(1, 2))
            return -1106;

        // 多層表示指定が多層表示以外
        if (!Option.byHighlight.BelongTo(5, 7, 9, 11, 13))
            return -1108;

        // 水性白要求かつ一時停止していない
        if (!Option.bPause && Option.byInk == 2)
            return -1119;

        // 分割印刷
        if (Option.bDivide)
            return -1136;

        // 高ステージ
        if (Option.bMultiple)
            return -1113;

        // 一括原稿取り込み
        if (Option.bUniPrint)
            return -1126;


        string tmp1 = Path.GetTempFileName(), tmp2 = Path.GetTempFileName();
        // Highlight values 5, 7, 9, 11 and 13 map to nType 0 to 4; for example, 9 gives (9 - 5) /
        // 2 = 2. The base render always uses highlight 5, and the chosen type is applied only by
        // PolyEData.
        int nType = (Option.byHighlight - 5) / 2;
        string szFileName = Option.szFileName;

        Option.szFileName = tmp1;
        Option.byHighlight = 5;
        // The finally block deletes both temporary files on every exit path, including the early
        // error returns.
        try
        {
            int result = PrintFile(CmdApi.DummyDriver, Option, rcImage, szFile, bWhite, angle);
            if (result < 0) return result;

            result = GTApi.PolyEData(tmp1, tmp2, nType);
            if (result < 0) return result;

            if (szFileName == null)
                result = GTApi.PrintData(szPrinter, tmp2, Option.szJobName.IsNullOrEmpty() ? "No Name" : Option.szJobName);
            else
                File.Copy(tmp2, szFileName, true);

            return result;
        }
        finally
        {
            File.Delete(tmp1);
            File.Delete(tmp2);
        }
    }

    /// <summary>
    /// Requires ink 2 and no pause, high stage or divided printing. It builds the result from two
    /// renders of the same image that differ only in choke.
    /// </summary>
    private int PrintFile_MMB(string szPrinter, GTOPTION Option, Rectangle rcImage, string szFile, bool bWhite, double angle)
    {
        // インク指定が白以外
        if (Option.byInk != 2)
            return -1106;

        // 高ステージ
        if (Option.bMultiple)
            return -1113;

        if (Option.bPause)
            return -1119;

        // 分割印刷
        if (Option.bDivide)
            return -1136;


        // tmp1 receives each render, tmp2 and tmp3 receive the separated parts of the first
        // render, and tmp3 is then reused as the stacked output.
        string tmp1 = Path.GetTempFileName(), tmp2 = Path.GetTempFileName(), tmp3 = Path.GetTempFileName();
        byte byChoke = Option.byChoke;
        string szFileName = Option.szFileName;

        Option.szFileName = tmp1;
        // The first pass uses a fixed choke of 10, and its output is split by SeparateData. The
        // second pass uses the original choke and overwrites tmp1.
        Option.byChoke = 10;
        try
        {
            int result = PrintFile(CmdApi.DummyDriver, Option, rcImage, szFile, bWhite, angle);
            if (result < 0) return result;

            result = GTApi.SeparateData(tmp1, tmp2, tmp3);
            if (result < 0) return result;

            Option.byChoke = byChoke;
            result = PrintFile(CmdApi.DummyDriver, Option, rcImage, szFile, bWhite, angle);
            if (result < 0) return result;

            // Combines tmp2 from the first pass with the second render in tmp1, using the
            // configured highlight. The result is written into tmp3, which is then printed or
            // copied.
            result = GTApi.StackData_MMB(tmp2, tmp1, 0, Option.byHighlight, tmp3);
            if (result < 0) return result;

            if (szFileName == null)
                result = GTApi.PrintData(szPrinter, tmp3, Option.szJobName.IsNullOrEmpty() ? "No Name" : Option.szJobName);
            else
                File.Copy(tmp3, szFileName, true);

            return result;
        }
        finally
        {
            File.Delete(tmp1);
            File.Delete(tmp2);
            File.Delete(tmp3);
        }
    }

    /// <summary>
    /// Only a .PNG extension is accepted, compared case-insensitively (-2001), and a load failure
    /// gives -2002. The pixel format and ink then choose one of three render paths.
    /// </summary>
    private int PrintFile(string szPrinter, GTOPTION Option, Rectangle rcImage, string szFile, bool bWhite, double angle)
    {
        int result = 0;
        if (Path.GetExtension(szFile).ToUpper() != ".PNG")
        {
            return -2001;
        }

        Bitmap Image;
        try
        {
            Image = new Bitmap(szFile);
        }
        catch
        {
            return -2002;
        }

        // BACK_PAPER is set only by PrintFile_Reversal. It mirrors the image left to right before
        // any conversion.
        if ((Option.uiReserved1 & (int)GTOPTION1.BACK_PAPER) != 0)
            Image.RotateFlip(RotateFlipType.RotateNoneFlipX);

        // An image with no alpha is printed in one opaque pass with the transparency layer set to
        // 0. The setting is restored afterwards so the shared options keep their value.
        if (!System.Drawing.Image.IsAlphaPixelFormat(Image.PixelFormat))
        {
            byte byLayer = Option.byTransLayer;
            
            Option.byTransLayer = 0;
            result = PrintImage(szPrinter, Option, rcImage, angle, BitmapBGR(Image, bWhite));
            Option.byTransLayer = byLayer;
        }
        else if (Option.byInk == 0)
        {
            // α値有り、インク=Transparent

            byte byLayer = Option.byTransLayer;

            Option.byTransLayer = 0;
            // With alpha and ink 0, the alpha channel is kept in the converted bitmap, so
            // transparency travels with the colour data in a single pass.
            result = PrintImage(szPrinter, Option, rcImage, angle, BitmapBGRA(Image, bWhite));
            Option.byTransLayer = byLayer;
        }
        else
        {
            // α値有り、インク!=Transparent

            string tmp1 = Path.GetTempFileName();
            string szFileName = Option.szFileName;

            // First pass: the alpha channel is rendered as a grey mask through the dummy driver
            // into tmp1, with transparency layer 1.
            Option.byTransLayer = 0x01;
            Option.szFileName = tmp1;
            result = PrintImage(CmdApi.DummyDriver, Option, rcImage, angle, BitmapAlpha(Image));
            if (result < 0)
            {
                Image.Dispose();
                File.Delete(tmp1);
                return result;
            }

            // Second pass: the opaque colour image goes to the real target with layer 2, and
            // szTransFile points at the mask from the first pass.
            Option.byTransLayer = 0x02;
            Option.szTransFile = tmp1;
            Option.szFileName = szFileName;
            result = PrintImage(szPrinter, Option, rcImage, angle, BitmapBGR(Image, bWhite));
            Option.byTransLayer = 0x01;
            Option.szTransFile = "";
            File.Delete(tmp1);
        }

        // Only the source bitmap is disposed here; each converted bitmap is disposed at the end of
        // PrintImage.
        Image.Dispose();
        return result;
    }

    /// <summary>
    /// A GDI+ colour matrix maps input rows (R, G, B, A, constant) to output columns. This one
    /// swaps red and blue and keeps alpha. GDI+ stores 24bpp pixels blue-first in memory, so after
    /// the swap the bytes copied in PrintImage come out red-first.
    /// </summary>
    private Bitmap BitmapBGRA(Bitmap bmp, bool bWhite)
    {
        float[][] matrixElement = {
            new float[]{0, 0, 1, 0, 0},
            new float[]{0, 1, 0, 0, 0},
            new float[]{1, 0, 0, 0, 0},
            new float[]{0, 0, 0, 1, 0},
            new float[]{0, 0, 0, 0, 1}};

        return ConvertImage(matrixElement, bmp, bWhite);
    }

    /// <summary>
    /// Swaps red and blue like BitmapBGRA, but zeroes the alpha input row and adds 1 to alpha
    /// through the constant row, so every pixel becomes fully opaque.
    /// </summary>
    private Bitmap BitmapBGR(Bitmap bmp, bool bWhite)
    {
        float[][] matrixElement = {
            new float[]{0, 0, 1, 0, 0},
            new float[]{0, 1, 0, 0, 0},
            new float[]{1, 0, 0, 0, 0},
            new float[]{0, 0, 0, 0, 0},
            new float[]{0, 0, 0, 1, 1}};

        return ConvertImage(matrixElement, bmp, bWhite);
    }

    /// <summary>
    /// Keeps the colours unchanged and forces full opacity, in the same way as BitmapBGR.
    /// </summary>
    private Bitmap BitmapRGB(Bitmap bmp, bool bWhite)
    {
        float[][] matrixElement = {
            new float[]{1, 0, 0, 0, 0},
            new float[]{0, 1, 0, 0, 0},
            new float[]{0, 0, 1, 0, 0},
            new float[]{0, 0, 0, 0, 0},
            new float[]{0, 0, 0, 1, 1}};

        return ConvertImage(matrixElement, bmp, bWhite);
    }

    /// <summary>
    /// Copies each pixel's alpha into red, green and blue and forces opacity. The result is a grey
    /// mask that is white where opaque and black where transparent.
    /// </summary>
    private Bitmap BitmapAlpha(Bitmap bmp)
    {
        float[][] matrixElement = {
            new float[]{0, 0, 0, 0, 0},
            new float[]{0, 0, 0, 0, 0},
            new float[]{0, 0, 0, 0, 0},
            new float[]{1, 1, 1, 0, 0},
            new float[]{0, 0, 0, 1, 1}};

        return ConvertImage(matrixElement, bmp, false);
    }

    /// <summary>
    /// Draws the source onto a new bitmap of the same pixel size through the given matrix. The
    /// caller owns the returned bitmap.
    /// </summary>
    private Bitmap ConvertImage(float[][] matrixElement, Bitmap bmp, bool bWhite)
    {
        var imgattr = new ImageAttributes();
        imgattr.SetColorMatrix(new ColorMatrix(matrixElement));

        // With bWhite, pure white at each of the 256 alpha levels becomes 254,254,254 with the
        // same alpha. Image white therefore no longer equals the Color.White that PrintImage
        // clears each band to.
        if (bWhite)
        {
            var white = new ColorMap[256];
            for (int i = 0; i < 256; i++)
            {
                white[i] = new ColorMap();
                white[i].OldColor = Color.FromArgb(i, 255, 255, 255);
                white[i].NewColor = Color.FromArgb(i, 254, 254, 254);
            }
            imgattr.SetRemapTable(white);
        }

        int nWidth = bmp.Width;
        int nHeight = bmp.Height;
        Bitmap imgDst = new Bitmap(nWidth, nHeight);

        var g = Graphics.FromImage(imgDst);
        g.DrawImage(bmp,
            new Rectangle(0, 0, nWidth, nHeight), 0, 0, nWidth, nHeight,
            GraphicsUnit.Pixel, imgattr);
        g.Dispose();

        return imgDst;
    }

    private int PrintImage(string szPrinter, GTOPTION Option, Rectangle rcImage, double angle, Bitmap bmpImage)
    {
        int result = 0;
        int nScale = CmdApi.GetPrintScale(Option);
        Size szPlaten = CmdApi.GetPlatenScale(Option);

        // The rectangle's corners are rotated about its centre, and rcCutout is their bounding
        // box. Shifting the points by -rcCutout.Y puts the top of the cutout at row 0 of the first
        // band.
        var points = PointsExtensions.RotatesAtCenter(rcImage, angle);
        Rectangle rcCutout = PointsExtensions.RectangleF(points).Spread();
        points = points.Offsets(0, -rcCutout.Y);
        // DrawImage with a point array takes three points: the upper-left, upper-right and
        // lower-left corners of the destination parallelogram.
        Array.Resize(ref points, 3);

        // A cutout that starts above the platen is clipped. The points move up by the overhang and
        // the cutout then starts at 0, so only the visible part is banded.
        if(rcCutout.Top < 0)
        {
            points = points.Offsets(0, rcCutout.Top);
            rcCutout.Offset(0, -rcCutout.Top);
        }

        // Clamps the cutout to the platen height. A platen 5000 high with Top 4000 and Bottom 5200
        // gives Height 1000, so Bottom becomes 5000.
        if(rcCutout.Bottom > szPlaten.Height - 1)
            rcCutout.Height = szPlaten.Height - 1 - rcCutout.Top + 1;

        IntPtr hPrint = IntPtr.Zero;
        result = GTApi.OpenPrinter(ref hPrint, szPrinter, Option);
        if (result < 0) return result;

        // Every band is the full platen width and up to 600 rows high. One buffer and one bitmap,
        // at nScale dpi, are reused for all bands.
        var rcBand = new Rectangle(0, 0, szPlaten.Width, 600);
        byte[] pixelData = new byte[rcBand.Width * rcBand.Height * 3];
        Bitmap tempBmp = new Bitmap(rcBand.Width, rcBand.Height);
        tempBmp.SetResolution(nScale, nScale);
        var gra = Graphics.FromImage(tempBmp);
        // Nearest-neighbour sampling keeps scaled pixels unblended, so no new intermediate colours
        // appear.
        gra.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;

        // A cutout from 100 to 1400 produces bands starting at 100, 700 and 1300, and the last
        // band is only 100 rows high. nBand tells ProcessImage the band's vertical position.
        for (int nBand = rcCutout.Top; nBand < rcCutout.Bottom; nBand += 600)
        {
            if(bmpImage != null)
            {
                gra.Clear(Color.White);
                // The whole image is redrawn for each band. Moving the points up by 600 afterwards
                // brings the next band's rows to the top of the bitmap.
                gra.DrawImage(bmpImage, points);
                points = points.Offsets(0, -rcBand.Height);
            }

            if (nBand + 600 > rcCutout.Bottom)
                rcBand.Height = rcCutout.Bottom - nBand;

            BitmapData tempData = tempBmp.LockBits(rcBand,
                ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            // Copies the band as one contiguous block of width × height × 3 bytes, which matches
            // the size used to allocate pixelData.
            System.Runtime.InteropServices.Marshal.Copy(tempData.Scan0,
                pixelData, 0, rcBand.Width * rcBand.Height * 3);
            tempBmp.UnlockBits(tempData);

            result = GTApi.ProcessImage(hPrint, rcBand.Size, pixelData, nBand);
            if (result < 0) return result;
        }

        gra.Dispose();
        tempBmp.Dispose();
        if (bmpImage != null)
            bmpImage.Dispose();
        // On success, the printer handle is closed and its code is returned.
        result = GTApi.ClosePrinter(hPrint);

        return result;
    }

    /// <summary>
    /// SEND needs exactly one of P or N, an existing data file in A, and an optional boolean D.
    /// </summary>
    private int CheckSend()
    {
        if (!paser.AllowKeys("", "P", "N", "A", "D"))
            return -3301;

        if (paser["P"].IsExist() == paser["N"].IsExist())
            return -3305;

        if (paser["P"].IsExist() && (!paser["P"].IsPrinter() && !paser["P"].IsIPAddress()))
            return -3302;

        if (paser["N"].IsExist())
        {
            if(paser["N"].IsIPAddress())
                paser["P"] = paser["N"];

            else if(paser["N"].IsHostName())
                paser["P"] = paser["N"].ToIPAddress();

            else
                return -3306;
        }

        if (!paser["A"].IsFileExist())
            return -3303;

        if (!paser["D"].IsBoolean())
            return -3304;

        return 0;
    }

    private int ExecuteSend()
    {
        var szPrinter = paser["P"];
        var szFileName = paser["A"].ToFilePath();

        // An absent D gives 0, true gives 1 and false gives 2, passed to GTApi as a byte.
        int nDirect = paser["D"].IsNull() ? 0 : paser["D"].ToBoolean() ? 1 : 2;
        return GTApi.PrintData_AJD(szPrinter, szFileName, (byte)nDirect);
    }

    private int CheckExtract()
    {
        if (!paser.AllowKeys("", "A", "X", "I", "S"))
            return -3501;

        if (!paser["A"].IsFileExist())
            return -3502;

        if (paser["X"].IsNull() && paser["I"].IsNull())
            return -3503;

        if (paser["X"].IsExist() && !paser["X"].IsEmptyOrFilePath())
            return -3504;

        if (paser["I"].IsExist() && !paser["I"].IsFilePath(".png"))
            return -3505;

        if (paser["I"].IsExist() && paser["S"].IsExist() && !paser["S"].IsInteger(8))
            return -3506;

        return 0;
    }

    private int ExecuteExtract()
    {
        var szFileName = paser["A"].ToFilePath();

        var data = new GTDATA(0);
        string szImageFile = null;
        // Without S, Size.Empty is passed, leaving the image size to ExtractData.
        var szImageSize = Size.Empty;

        if (paser["I"].IsExist())
        {
            szImageFile = paser["I"].ToFilePath();
            if (paser["S"].IsExist())
            {
                szImageSize = new Size(
                    paser["S"].ToInteger(0, 4),
                    paser["S"].ToInteger(4, 4));
            }
        }

        int result = GTApi.ExtractData(szFileName, ref data, szImageFile, szImageSize);
        if (result < 0) return result;

        if (paser["X"].IsExist())
        {
            // An empty X writes the XML to standard output. Failure to write either standard
            // output or a file gives -3601.
            if (paser["X"].IsEmpty())
            {
                if (!Utility.StdoutXML(data)) return -3601;
            }
            else if (!Utility.SaveXML(paser["X"].ToFilePath(), data)) return -3601;
        }

        return 0;
    }

    private int CheckMerge()
    {
        if (!paser.AllowKeys("", "I", "A", "W", "O"))
            return -4201;

        if (!paser["I"].IsFileExist())
            return -4202;

        if (!paser["A"].IsFileExist())
            return -4203;

        if (!paser["W"].IsNull() && !paser["W"].IsInteger())
            return -4205;

        if (paser["O"].IsNullOrEmpty() || !paser["O"].IsFilePath(CmdApi.TargetExt))
            return -4204;

        return 0;
    }

    private int ExecuteMerge()
    {
        var szFileName1 = paser["I"].ToFilePath();
        var szFileName2 = paser["A"].ToFilePath();
        // A missing or empty W means a wait of 0.
        var nWait = paser["W"].IsNullOrEmpty() ? 0 : paser["W"].ToInteger();
        var szOutFile = paser["O"].ToFilePath();

        int result = GTApi.StackData(szFileName1, szFileName2, nWait, szOutFile);
        if (result < 0) return result;

        return 0;
    }

    private int CheckSeparate()
    {
        if (!paser.AllowKeys("", "I", "W", "C"))
            return -4401;
        if (!paser["I"].IsFileExist())
            return -4402;
        if (paser["W"].IsNullOrEmpty() || !paser["W"].IsFilePath(CmdApi.TargetExt))
            return -4403;
        if (paser["C"].IsNullOrEmpty() || !paser["C"].IsFilePath(CmdApi.TargetExt))
            return -4404;
        return 0;
    }

    private int ExecuteSeparate()
    {
        var szFileName = paser["I"].ToFilePath();
        var szBothFile = paser["W"].ToFilePath();
        var szColorFile = paser["C"].ToFilePath();

        // Any non-negative result from SeparateData is normalised to 0.
        int result = GTApi.SeparateData(szFileName, szBothFile, szColorFile);
        if (result < 0) return result;

        return 0;
    }

    /// <summary>
    /// The control commands take only a printer, given as exactly one of P or N.
    /// </summary>
    private int CheckControl()
    {
        if (!paser.AllowKeys("", "P", "N"))
            return -3701;

        if (paser["P"].IsExist() == paser["N"].IsExist())
            return -3703;

        if (paser["P"].IsExist() && !paser["P"].IsPrinter() && !paser["P"].IsIPAddress())
            return -3702;

        if (paser["N"].IsExist())
        {
            if(paser["N"].IsIPAddress())
                paser["P"] = paser["N"];

            else if(paser["N"].IsHostName())
                paser["P"] = paser["N"].ToIPAddress();

            else
                return -3704;
        }

        return 0;
    }

    private int ExecuteControl(int type)
    {
        // P holds a printer name or an IP address by now, because CheckControl wrote it.
        return GTApi.ControlPrinter(paser["P"], type);
    }

    /// <summary>
    /// STATUS needs a printer and at least one of S, O or M. Each may be empty or a file path and
    /// is forwarded through ToEmptyOrFilePath.
    /// </summary>
    private int CheckStatus()
    {
        if (!paser.AllowKeys("", "P", "N", "S", "O", "M"))
            return -4301;

        if (paser["P"].IsExist() == paser["N"].IsExist())
            return -4307;

        if (paser["P"].IsExist() && !paser["P"].IsPrinter() && !paser["P"].IsIPAddress())
            return -4302;

        if (paser["N"].IsExist())
        {
            if(paser["N"].IsIPAddress())
                paser["P"] = paser["N"];

            else if(paser["N"].IsHostName())
                paser["P"] = paser["N"].ToIPAddress();

            else
                return -4308;
        }

        if (paser["S"].IsNull() && paser["O"].IsNull() && paser["M"].IsNull())
            return -4303;

        if (paser["S"].IsExist() && !paser["S"].IsEmptyOrFilePath())
            return -4304;

        if (paser["O"].IsExist() && !paser["O"].IsEmptyOrFilePath())
            return -4305;

        if (paser["M"].IsExist() && !paser["M"].IsEmptyOrFilePath())
            return -4306;

        return 0;
    }

    private int ExecuteStatus()
    {
        string szPrinter = paser["P"];
        string szStatFile = paser["S"].ToEmptyOrFilePath();
        string szOptFile = paser["O"].ToEmptyOrFilePath();
        string szMaintFile = paser["M"].ToEmptyOrFilePath();

        return GTApi.GetStatus(szPrinter, szStatFile, szOptFile, szMaintFile);
    }

    /// <summary>
    /// NUMBER follows the STATUS rules with D, S and M as the three outputs.
    /// </summary>
    private int CheckNumber()
    {
        if (!paser.AllowKeys("", "P", "N", "D", "S", "M"))
            return -4601;

        if (paser["P"].IsExist() == paser["N"].IsExist())
            return -4607;

        if (paser["P"].IsExist() && !paser["P"].IsPrinter() && !paser["P"].IsIPAddress())
            return -4602;

        if (paser["N"].IsExist())
        {
            if(paser["N"].IsIPAddress())
                paser["P"] = paser["N"];

            else if(paser["N"].IsHostName())
                paser["P"] = paser["N"].ToIPAddress();

            else
                return -4608;
        }

        if (paser["D"].IsNull() && paser["S"].IsNull() && paser["M"].IsNull())
            return -4603;

        if (paser["D"].IsExist() && !paser["D"].IsEmptyOrFilePath())
            return -4604;

        if (paser["S"].IsExist() && !paser["S"].IsEmptyOrFilePath())
            return -4605;

        if (paser["M"].IsExist() && !paser["M"].IsEmptyOrFilePath())
            return -4606;

        return 0;
    }

    private int ExecuteNumber()
    {
        string szPrinter = paser["P"];
        string szDigitFile = paser["D"].ToEmptyOrFilePath();
        string szSerialFile = paser["S"].ToEmptyOrFilePath();
        string szMacFile = paser["M"].ToEmptyOrFilePath();

        return GTApi.GetNumber(szPrinter, szDigitFile, szSerialFile, szMacFile);
    }

    /// <summary>
    /// PRINTSTART needs a printer and a K value that matches a fixed lowercase word built from the
    /// command name.
    /// </summary>
    private int CheckStart()
    {
        if (!paser.AllowKeys("", "P", "N", "K"))
            return -4501;

        if (paser["P"].IsExist() == paser["N"].IsExist())
            return -4504;

        if (paser["P"].IsExist() && !paser["P"].IsPrinter() && !paser["P"].IsIPAddress())
            return -4502;

        if (paser["N"].IsExist())
        {
            if (paser["N"].IsIPAddress())
                paser["P"] = paser["N"];

            else if (paser["N"].IsHostName())
                paser["P"] = paser["N"].ToIPAddress();

            else
                return -4505;
        }

        // The != comparison is ordinal and case-sensitive, so K must match in lowercase exactly.
        if (("PRINTSTART".Replace("PRINT", "GTX4")).ToLower() != paser["K"])
            return -4503;

        return 0;
    }

    private int ExecuteStart()
    {
        string szPrinter = paser["P"];
        // The control code sent is the XOR of these two constants, not a GTCTRL member.
        int key1 = 0x3212B49E;
        int key2 = 0x5566CCAA;
        
        return GTApi.ControlPrinter(szPrinter, key1 ^ key2);
    }

    /// <summary>
    /// GETLOG needs a printer and a log path in L. The file itself need not exist yet.
    /// </summary>
    private int CheckGetLog()
    {
        if (!paser.AllowKeys("", "P", "N", "L"))
            return -3901;

        if (paser["P"].IsExist() == paser["N"].IsExist())
            return -3904;

        if (paser["P"].IsExist() && !paser["P"].IsPrinter() && !paser["P"].IsIPAddress())
            return -3902;

        if (paser["N"].IsExist())
        {
            if(paser["N"].IsIPAddress())
                paser["P"] = paser["N"];

            else if(paser["N"].IsHostName())
                paser["P"] = paser["N"].ToIPAddress();

            else
                return -3905;
        }

        if (!paser["L"].IsFilePath())
            return -3903;

        return 0;
    }

    private int ExecuteGetLog()
    {
        string szPrinter = paser["P"];
        string szFile = paser["L"].ToFilePath();

        return GTApi.GetLog(szPrinter, szFile);
    }

    /// <summary>
    /// PICKLOG reads an existing log L and needs at least one of the P, O or M outputs. S and E are
    /// optional time bounds.
    /// </summary>
    private int CheckPickLog()
    {
        if (!paser.AllowKeys("", "L", "P", "O", "M", "S", "E"))
            return -4101;

        if (!paser["L"].IsFileExist())
            return -4102;

        if (paser["P"].IsNull() && paser["O"].IsNull() && paser["M"].IsNull())
            return -4103;

        if (paser["P"].IsExist() && !paser["P"].IsFilePath())
            return -4104;

        if (paser["O"].IsExist() && !paser["O"].IsFilePath())
            return -4105;

        if (paser["M"].IsExist() && !paser["M"].IsFilePath())
            return -4106;

        if (paser["S"].IsExist() && !paser["S"].IsTime())
            return -4107;

        if (paser["E"].IsExist() && !paser["E"].IsTime())
            return -4108;

        return 0;
    }

    private int ExecutePickLog()
    {
        var szFileName = paser["L"].ToFilePath();
        var szPrintFile = paser["P"].ToFilePath();
        var szOperFile = paser["O"].ToFilePath();
        var szMaintFile = paser["M"].ToFilePath();
        // S and E are converted even when absent, and whatever ToGTTime returns in that case is
        // passed to PickLog.
        var nStart = paser["S"].ToGTTime();
        var nEnd = paser["E"].ToGTTime();

        return GTApi.PickLog(szFileName, szPrintFile, szOperFile, szMaintFile, nStart, nEnd);
    }
}
