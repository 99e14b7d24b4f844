/*
 * Drives a WinForm through its private fields using reflection: it injects a bitmap and a file
 * path, checks radio buttons and clicks buttons, then checks the rotated image, the rewritten JPEG
 * bytes and that the form is disposed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;

internal class Tests
{
    public static int Main()
    {
        WinForm form = new WinForm();
        int passed = 0;
        int failed = 0;
        Func<string, FieldInfo> field = name => typeof(WinForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
        Func<string, dynamic> get = name => field(name).GetValue(form);
        Action<string, bool> check = (name, ok) =>
        {
            Console.WriteLine((ok ? "pass " : "FAIL ") + name);
            passed += ok ? 1 : 0;
            failed += ok ? 0 : 1;
        };
        form.Show();
        Bitmap bmp = new Bitmap(40, 30);
        Graphics.FromImage(bmp).FillRectangle(Brushes.Red, 0, 0, 20, 30);
        field("TNfile").SetValue(form, bmp);
        get("rbconvertright").Checked = true;
        // Passes only if TNimage, read after the rotation, is red at (100, 10).
        check("Rotate right", get("TNimage").GetPixel(100, 10).R > 200);
        get("rbconvertleft").Checked = true;
        string path = "/tmp/wth55.jpg";
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Jpeg);
        // Latin-1 maps each byte to one char, so string indices equal byte offsets.
        Encoding latin = Encoding.GetEncoding(28591);
        string old = File.ReadAllText(path, latin);
        field("jpgfilename").SetValue(form, path);
        get("captionTextbox").Text = "Harbour";
        get("convertButton").PerformClick();
        string text = File.ReadAllText(path, latin);
        // Bytes 4 and 5 hold a big-endian segment length counted from offset 4; a length of 0x0010
        // gives end = 20.
        int end = 4 + text[4] * 256 + text[5];
        // The caption segment's length 9 covers its two length bytes plus the seven caption
        // characters; the original file then follows without its first two bytes.
        check("Convert", text.Remove(4, 2).StartsWith("\xFF\xD8\xFF\xE0JFXX\0\x10") && text.Substring(end) == "\xFF\xFE\0\tHarbour" + old.Substring(2)
            && new Bitmap(new MemoryStream(latin.GetBytes(text.Substring(12, end - 12)))).GetPixel(100, 150).R > 200);
        get("closeButton").PerformClick();
        check("Close", form.IsDisposed);
        Console.WriteLine(passed + " passed, " + failed + " failed");
        // The failure count is the exit code, so zero means every check passed.
        return failed;
    }
}
