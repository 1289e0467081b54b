/*
 * Extension helpers for checking and converting command-line style strings, plus float geometry
 * for rectangles. The string side pairs an IsX check with a ToX conversion of the same format, so
 * callers test first and then convert. Null or empty input mostly gives 0 or null, but ToInteger,
 * ToUnixTime and ToGTTime throw on other text their check would reject. The geometry side chains
 * corner extraction, offset and rotation to turn a rectangle about its centre, then bounds the
 * result and snaps it to whole pixels.
 */
using System.Net;
using System.Net.Sockets;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;

using System;
using System.Globalization;

public static class ValueExtensions {
    /// <summary>
    /// Membership is tested by Array.IndexOf, so matching is exact and case-sensitive: "Yes" does
    /// not belong to "yes".
    /// </summary>
    public static bool BelongTo(this string value, params string[] array) {
        return 0 <= Array.IndexOf(array, value);
    }

    public static bool BelongTo(this byte value, params byte[] array) {
        return 0 <= Array.IndexOf(array, value);
    }
}

public static class StringExtensions {
    public static bool IsNull(this string str) {
        return str == null;
    }

    public static bool IsEmpty(this string str) {
        return str == string.Empty;
    }

    public static bool IsNullOrEmpty(this string str) {
        return str == null || str == string.Empty;
    }

    public static bool IsExist(this string str) {
        return str != null;
    }

    /// <summary>
    /// Null and empty both count as valid: with Arguments, an absent switch reads as null and a
    /// bare switch reads as empty.
    /// </summary>
    public static bool IsBoolean(this string str) {
        if (str.IsNull()) {
            return true;
        }
        return str.BelongTo("1", "0", "yes", "no", "true", "false", string.Empty);
    }

    public static bool ToBoolean(this string str) {
        if (str.IsNull()) {
            return false;
        }
        // Null gives false, while empty gives true, as do "1", "yes" and "true"; matching is
        // case-sensitive, so "Yes" gives false.
        return str.BelongTo("1", "yes", "true", string.Empty);
    }

    public static bool IsInteger(this string str) {
        if (str.IsNullOrEmpty()) {
            return false;
        }
        int result;
        return int.TryParse(str, out result);
    }

    /// <summary>
    /// The text must parse as an integer and have exactly digit characters: "0042" passes for 4,
    /// and "+42" counts as 3 characters.
    /// </summary>
    public static bool IsInteger(this string str, int digit) {
        return str.IsInteger() && str.Length == digit;
    }

    public static int ToInteger(this string str) {
        if (str.IsNullOrEmpty()) {
            return 0;
        }
        return int.Parse(str);
    }

    public static int ToInteger(this string str, int pos, int length) {
        if (str.IsNullOrEmpty()) {
            return 0;
        }
        // Out-of-range slices give 0 instead of throwing: for "12345", pos 3 with length 3 needs 6
        // characters and gives 0, while pos 1 with length 2 gives 23.
        if (pos < 0 || length <= 0 || str.Length < pos + length) {
            return 0;
        }
        return str.Substring(pos, length).ToInteger();
    }

    public static bool IsPoint(this string str) {
        return str.ToPoint() != null;
    }

    /// <summary>
    /// Exactly two comma-separated integers are accepted: "10,-5" gives (10, -5), while "1,2,3" or
    /// "1" give null.
    /// </summary>
    public static Point? ToPoint(this string str) {
        string[] n = str.Split(Comma);
        if (n.Length != 2) {
            return null;
        }
        int x, y;
        if (int.TryParse(n[0], out x) && int.TryParse(n[1], out y)) {
            return new Point(x, y);
        }
        return null;
    }

    public static bool IsTime(this string str) {
        if (str.IsNullOrEmpty()) {
            return false;
        }
        // Day comes before month, digits may be padded or not, and a 24-hour time is optional.
        // This list and the ones below must stay in step, so that text passing IsTime also passes
        // ParseExact.
        string[] formats = { "d/M/yyyy", "d/M/yyyy H:m:s" };
        DateTime result;
        return DateTime.TryParseExact(str, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out result);
    }

    public static long ToUnixTime(this string str) {
        if (str.IsNullOrEmpty()) {
            return 0;
        }
        // The parsed value has no kind, so ToUniversalTime treats it as local time before the
        // epoch is subtracted; the cast truncates fractional seconds.
        DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
        string[] formats = { "d/M/yyyy", "d/M/yyyy H:m:s" };
        double totalSeconds = (DateTime.ParseExact(str, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces).ToUniversalTime() - unixEpoch).TotalSeconds;
        return (long)totalSeconds;
    }

    public static long ToGTTime(this string str) {
        if (str.IsNullOrEmpty()) {
            return 0;
        }
        // Same conversion as ToUnixTime but counted from this later epoch, so instants before it
        // give negative values.
        DateTime gtEpoch = new DateTime(2000, 1, 1, 0, 0, 0, 0);
        string[] formats = { "d/M/yyyy", "d/M/yyyy H:m:s" };
        double totalSeconds = (DateTime.ParseExact(str, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces).ToUniversalTime() - gtEpoch).TotalSeconds;
        return (long)totalSeconds;
    }

    public static bool IsFileExist(this string str) {
        if (str.IsNullOrEmpty()) {
            return false;
        }
        return File.Exists(str);
    }

    public static bool IsFileExist(this string str, params string[] ary) {
        // Extensions must include the leading dot and match case exactly, as ".csv"; a file named
        // data.CSV fails against ".csv".
        return str.IsFileExist() && Path.GetExtension(str).BelongTo(ary);
    }

    public static bool IsFilePath(this string str) {
        return str.ToFilePath() != null;
    }

    public static bool IsFilePath(this string str, params string[] ary) {
        return str.IsFilePath() && Path.GetExtension(str).BelongTo(ary);
    }

    public static string ToFilePath(this string str) {
        if (str.IsNullOrEmpty()) {
            return null;
        }
        // Any exception from Path.GetFullPath is swallowed and reported as null. The path is
        // resolved against the current directory and need not exist.
        try {
            return Path.GetFullPath(str);
        } catch {
        }
        return null;
    }

    public static bool IsEmptyOrFilePath(this string str) {
        return str.IsEmpty() || str.IsFilePath();
    }

    public static string ToEmptyOrFilePath(this string str) {
        // Empty passes through unchanged, while null reaches ToFilePath and yields null.
        if (str.IsEmpty()) {
            return string.Empty;
        }
        return str.ToFilePath();
    }

    public static bool IsPrinter(this string str) {
        if (str.IsNullOrEmpty()) {
            return false;
        }
        // Installed printer names are read again on every call and compared case-sensitively.
        return str.BelongTo(PrinterSettings.InstalledPrinters.OfType<string>().ToArray<string>());
    }

    public static bool IsIPAddress(this string str) {
        if (str.IsNullOrEmpty()) {
            return false;
        }
        IPAddress ip;
        if (!IPAddress.TryParse(str, out ip)) {
            return false;
        }
        // Only IPv4 literals pass; an IPv6 address such as "::1" returns false.
        return ip.AddressFamily == AddressFamily.InterNetwork;
    }

    public static bool IsHostName(this string str) {
        if (str.IsNullOrEmpty()) {
            return false;
        }
        try {
            // Resolution goes through DNS and can block. Lookup failures are swallowed and give
            // false, as do hosts that have only IPv6 addresses.
            foreach (IPAddress ip in Dns.GetHostEntry(str).AddressList) {
                if (ip.AddressFamily == AddressFamily.InterNetwork) {
                    return true;
                }
            }
        } catch { }
        return false;
    }

    public static string ToIPAddress(this string str) {
        if (str.IsNullOrEmpty()) {
            return null;
        }
        try {
            // Gives the first IPv4 address in resolver order as text, or null on failure or when
            // there is none.
            foreach (IPAddress ip in Dns.GetHostEntry(str).AddressList) {
                if (ip.AddressFamily == AddressFamily.InterNetwork) {
                    return ip.ToString();
                }
            }
        } catch { }
        return null;
    }

    /// <summary>
    /// Separator array used by ToPoint's Split.
    /// </summary>
    static char[] Comma = { ',' };
}

public static class PointsExtensions {
    public static PointF[] RotatesAtCenter(this RectangleF rect, double angle) {
        PointF center = rect.Center();
        // Corners are shifted so the centre sits at the origin, rotated, then shifted back. The
        // angle is in radians, as Math.Cos and Math.Sin expect.
        return rect.Points().Offsets(-center.X, -center.Y).Rotates(angle).Offsets(center.X, center.Y);
    }

    public static PointF Center(this RectangleF rect) {
        return new PointF(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
    }

    public static PointF[] Points(this RectangleF rect) {
        // Corners come out as top-left, top-right, bottom-left, bottom-right, which is not
        // perimeter order, so they suit bounding but not drawing as a polygon.
        return new PointF[] {
            new PointF(rect.Left,  rect.Top),
            new PointF(rect.Right, rect.Top),
            new PointF(rect.Left,  rect.Bottom),
            new PointF(rect.Right, rect.Bottom)
        };
    }

    /// <summary>
    /// Rounds away from zero: 2.1 gives 3, -2.1 gives -3, and 2.0 stays 2.
    /// </summary>
    static int Spread(this float num) {
        return 0 <= num ? (int)Math.Ceiling(num) : (int)Math.Floor(num);
    }

    static int Spread(this double num) {
        return 0 <= num ? (int)Math.Ceiling(num) : (int)Math.Floor(num);
    }

    /// <summary>
    /// Expands to whole pixels covering the float rectangle: left 1.5 with width 2.2 gives left 1,
    /// right = ceiling of 3.7 = 4, so width 3.
    /// </summary>
    public static Rectangle Spread(this RectangleF rect) {
        int left   = (int)Math.Floor(rect.Left);
        int right  = rect.Right.Spread();
        int top    = (int)Math.Floor(rect.Top);
        int bottom = rect.Bottom.Spread();
        return new Rectangle(left, top, right - left, bottom - top);
    }

    public static RectangleF RectangleF(this PointF[] pts) {
        // Axis-aligned bounding box of the points, such as rotated corners; an empty array makes
        // Min throw.
        float left   = pts.Select(pt => pt.X).Min();
        float right  = pts.Select(pt => pt.X).Max();
        float top    = pts.Select(pt => pt.Y).Min();
        float bottom = pts.Select(pt => pt.Y).Max();
        return new RectangleF(left, top, right - left, bottom - top);
    }

    public static PointF[] Offsets(this PointF[] pts, float cx, float cy) {
        return pts.Select(p => new PointF(p.X + cx, p.Y + cy)).ToArray<PointF>();
    }

    public static PointF[] Rotates(this PointF[] pts, double angle) {
        float cos = (float)Math.Cos(angle);
        float sin = (float)Math.Sin(angle);
        // Standard 2-D rotation about the origin. Because y grows downward in System.Drawing, a
        // positive angle turns clockwise on screen: (1, 0) turned by pi/2 becomes about (0, 1).
        return pts.Select(p => new PointF(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos)).ToArray<PointF>();
    }
}
