/*
 * Lets the user pick a JPEG, a BMP and a caption, then rewrites the JPEG in place with a scaled,
 * optionally rotated thumbnail and the caption inserted after its first two bytes. The browse
 * handlers store the chosen paths in fields. Choosing a BMP loads it and builds the preview
 * through OnThumbnailChanged, which the radio buttons also call. OnConvertButtonClick reads those
 * fields and loads the whole JPEG into unmanaged memory through C runtime calls. It then reopens
 * the same file for writing and emits an APP0 thumbnail segment and a COM caption segment before
 * the remaining original bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Windows.Forms;

/// <summary>
/// Holds the C runtime imports used for raw file access and the entry point that runs WinForm.
/// </summary>
internal class Module
{
    [DllImport("msvcrt")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int fclose(_iobuf* p0);

    [DllImport("msvcrt")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* malloc(uint p0);

    [DllImport("msvcrt")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint fread(void* p0, uint p1, uint p2, _iobuf* p3);

    /// <summary>
    /// The third argument is the C origin: 0 seeks from the start and 2 from the end, which is how
    /// the converter measures file size.
    /// </summary>
    [DllImport("msvcrt")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int fseek(_iobuf* p0, int p1, int p2);

    [DllImport("msvcrt")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe _iobuf* fopen(sbyte* p0, sbyte* p1);

    [DllImport("msvcrt")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint fwrite(void* p0, uint p1, uint p2, _iobuf* p3);

    [DllImport("msvcrt")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint strlen(sbyte* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* strcat(sbyte* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* strcpy(sbyte* p0, sbyte* p1);

    [DllImport("msvcrt")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ftell(_iobuf* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint _mainCRTStartup();

    [STAThread]
    public static int Main()
    {
        Application.Run(new WinForm());
        return 0;
    }
}

/// <summary>
/// Empty struct used only as an opaque pointer type for the C runtime file handles returned by
/// fopen.
/// </summary>
internal struct _iobuf
{
}

internal class WinForm : Form
{
    private StatusBar statusBar;
    private Button bjpgfileButton;
    private Button bbmpfileButton;
    private Button convertButton;
    private Button closeButton;
    private RadioButton rbconvert;
    private RadioButton rbconvertleft;
    private RadioButton rbconvertright;
    private GroupBox jpgfileGroupbox;
    private GroupBox thumbnailGroupbox;
    private GroupBox selectthumbnailGroupbox;
    private GroupBox captionGroupbox;
    private TextBox jpgfileTextbox;
    private TextBox bmpfileTextbox;
    private TextBox captionTextbox;
    private PictureBox thumbnailpicturebox;
    private string jpgfilename;
    private string bmpfilename;
    private string captiontext;
    private string messageline1;
    private string messageline2;
    private string messageline3;
    private string formtitle;
    /// <summary>
    /// Target thumbnail size in pixels. The BMP is stretched to exactly 160x120 whatever its aspect
    /// ratio, and a rotation then turns it into 120x160.
    /// </summary>
    private int width;
    private int height;
    /// <summary>
    /// TNfile is the BMP as loaded. TNimage is the scaled and rotated copy shown in the preview and
    /// saved by Convert, so Convert does nothing until a BMP has been chosen.
    /// </summary>
    private Image TNfile;
    private Image TNimage;

    public WinForm()
    {
        messageline2 = "Cannot convert ";
        messageline3 = "Thumbnail and caption written to ";
        width = 160;
        height = 120;
        Text = formtitle = "Write Thumbnail";
        ClientSize = new Size(614, 252);
        jpgfileTextbox = new TextBox { Bounds = new Rectangle(10, 22, 190, 20) };
        bjpgfileButton = new Button { Text = "Browse...", Location = new Point(210, 20) };
        jpgfileGroupbox = new GroupBox { Text = "JPG file", Bounds = new Rectangle(8, 8, 300, 56), Controls = { jpgfileTextbox, bjpgfileButton }, Parent = this };
        bmpfileTextbox = new TextBox { Bounds = new Rectangle(10, 22, 190, 20) };
        bbmpfileButton = new Button { Text = "Browse...", Location = new Point(210, 20) };
        selectthumbnailGroupbox = new GroupBox { Text = "Thumbnail BMP file", Bounds = new Rectangle(8, 70, 300, 56), Controls = { bmpfileTextbox, bbmpfileButton }, Parent = this };
        captionTextbox = new TextBox { Bounds = new Rectangle(10, 22, 280, 20) };
        captionGroupbox = new GroupBox { Text = "Caption", Bounds = new Rectangle(8, 132, 300, 56), Controls = { captionTextbox }, Parent = this };
        // The 160x160 box fits both the unrotated 160x120 and the rotated 120x160 thumbnail,
        // centred.
        thumbnailpicturebox = new PictureBox { Bounds = new Rectangle(10, 20, 160, 160), SizeMode = PictureBoxSizeMode.CenterImage };
        rbconvert = new RadioButton { Text = "As it is", Checked = true, Location = new Point(178, 30) };
        rbconvertleft = new RadioButton { Text = "Rotate left", Location = new Point(178, 60) };
        rbconvertright = new RadioButton { Text = "Rotate right", Location = new Point(178, 90) };
        thumbnailGroupbox = new GroupBox { Text = "Thumbnail", Bounds = new Rectangle(316, 8, 290, 190), Controls = { thumbnailpicturebox, rbconvert, rbconvertleft, rbconvertright }, Parent = this };
        convertButton = new Button { Text = "Convert", Location = new Point(8, 198), Parent = this };
        closeButton = new Button { Text = "Close", Location = new Point(90, 198), Parent = this };
        // messageline1 is set here and reused by Convert to reset the status text.
        statusBar = new StatusBar { Text = messageline1 = "Choose a JPG file and a BMP file.", Parent = this };
        bjpgfileButton.Click += OnBjpgfileButtonClick;
        bbmpfileButton.Click += OnBbmpfileButtonClick;
        rbconvert.CheckedChanged += OnThumbnailChanged;
        rbconvertleft.CheckedChanged += OnThumbnailChanged;
        rbconvertright.CheckedChanged += OnThumbnailChanged;
        convertButton.Click += OnConvertButtonClick;
        closeButton.Click += OnCloseButtonClick;
    }

    public void OnCloseButtonClick(object sender, EventArgs e)
    {
        // Closing the main form ends Application.Run, so Main returns 0.
        Close();
    }

    public void OnBjpgfileButtonClick(object sender, EventArgs e)
    {
        OpenFileDialog dialog = new OpenFileDialog { Filter = "JPG|*.jpg;*.jpeg" };
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            // Convert reads this field, not the textbox, so typing a path by hand has no effect.
            jpgfilename = jpgfileTextbox.Text = dialog.FileName;
        }
    }

    public void OnBbmpfileButtonClick(object sender, EventArgs e)
    {
        OpenFileDialog dialog = new OpenFileDialog { Filter = "BMP|*.bmp" };
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            // Rebuilds the preview at once, so TNimage follows the current radio choice.
            TNfile = Image.FromFile(bmpfilename = bmpfileTextbox.Text = dialog.FileName);
            OnThumbnailChanged(sender, e);
        }
    }

    public void OnThumbnailChanged(object sender, EventArgs e)
    {
        if (TNfile != null)
        {
            // Rebuilding from TNfile each time keeps rotations from piling up; switching to left
            // and then to right yields a single 90-degree turn, not none.
            TNimage = new Bitmap(TNfile, width, height);
            // Rotate left maps to 270 degrees clockwise and rotate right to 90.
            TNimage.RotateFlip(rbconvertleft.Checked ? RotateFlipType.Rotate270FlipNone : rbconvertright.Checked ? RotateFlipType.Rotate90FlipNone : RotateFlipType.RotateNoneFlipNone);
            thumbnailpicturebox.Image = TNimage;
        }
    }

    public unsafe void OnConvertButtonClick(object sender, EventArgs e)
    {
        captiontext = captionTextbox.Text;
        statusBar.Text = messageline1;
        if (jpgfilename == null || TNimage == null)
        {
            return;
        }
        // The failure message is set before any file work, so each early return below leaves it
        // showing; only a complete write replaces it.
        statusBar.Text = messageline2 + jpgfilename;
        sbyte* name = (sbyte*)Marshal.StringToHGlobalAnsi(jpgfilename);
        _iobuf* file = Module.fopen(name, (sbyte*)Marshal.StringToHGlobalAnsi("rb"));
        if (file == null)
        {
            return;
        }
        // The end position gives the file size. The whole file is read into memory because
        // reopening it with "wb" below truncates it.
        Module.fseek(file, 0, 2);
        uint size = (uint)Module.ftell(file);
        Module.fseek(file, 0, 0);
        byte* data = (byte*)Module.malloc(size);
        Module.fread(data, 1, size, file);
        Module.fclose(file);
        // Output goes over the input file itself; data already holds its full former contents.
        file = Module.fopen(name, (sbyte*)Marshal.StringToHGlobalAnsi("wb"));
        if (file == null)
        {
            return;
        }
        sbyte* caption = (sbyte*)Marshal.StringToHGlobalAnsi(captiontext);
        // The COM length field counts its own two bytes plus the caption, so caption "Hi" gives 4.
        uint length = Module.strlen(caption) + 2;
        MemoryStream stream = new MemoryStream();
        // Starts with the original first two bytes (a JPEG's start-of-image marker), then an APP0
        // marker, a zero length placeholder filled in below, and fixed identifier and extension
        // bytes.
        stream.Write(new byte[] { data[0], data[1], 0xFF, 0xE0, 0, 0, 74, 70, 88, 88, 0, 0x10 }, 0, 12);
        // The thumbnail is embedded as a complete JPEG stream inside the APP0 segment.
        TNimage.Save(stream, ImageFormat.Jpeg);
        // COM marker and its big-endian length; the caption bytes follow separately after the
        // stream is written.
        stream.Write(new byte[] { 0xFF, 0xFE, (byte)(length >> 8), (byte)length }, 0, 4);
        fixed (byte* head = stream.ToArray())
        {
            // The APP0 length runs from offset 4 to the end of the thumbnail, leaving out the
            // first four and last four bytes: a 3000-byte thumbnail gives a 3016-byte stream and a
            // length of 3008, written as 0x0B, 0xC0.
            head[4] = (byte)((stream.Length - 8) >> 8);
            head[5] = (byte)(stream.Length - 8);
            Module.fwrite(head, 1, (uint)stream.Length, file);
        }
        // Writes the caption without its terminating zero, matching length - 2.
        Module.fwrite(caption, 1, length - 2, file);
        // Skips the original first two bytes, already written at the head, and appends the rest of
        // the original file unchanged.
        Module.fwrite(data + 2, 1, size - 2, file);
        Module.fclose(file);
        statusBar.Text = messageline3 + jpgfilename;
    }
}
