using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Security;
using System.Windows.Forms;

internal class Module
{
    /// <summary>
    /// Calls pass raw pointers straight to native code, so buffers must stay pinned and strings
    /// null-terminated. This attribute skips the unmanaged-code permission check on each call.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int fclose(_iobuf* p0);

    /// <summary>
    /// The garbage collector does not track this memory.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* @new(uint p0);

    /// <summary>
    /// The return counts whole items read, which may be fewer than p2 at end of file.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint fread(void* p0, uint p1, uint p2, _iobuf* p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int fseek(_iobuf* p0, int p1, int p2);

    /// <summary>
    /// fopen returns null on failure, and that must be checked before fread, fseek or fclose use
    /// it.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe _iobuf* fopen(sbyte* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint fwrite(void* p0, uint p1, uint p2, _iobuf* p3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint strlen(sbyte* p0);

    /// <summary>
    /// strcat and strcpy do no bounds check: the destination must hold the whole result plus its
    /// terminator.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* strcat(sbyte* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe sbyte* strcpy(sbyte* p0, sbyte* p1);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int ftell(_iobuf* p0);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern uint _mainCRTStartup();

    public static int main()
    {
        Application.Run(new WinForm());
        return 0;
    }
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
    private int width;
    private int height;
    private Image TNfile;
    private Image TNimage;

    public void OnCloseButtonClick(object sender, EventArgs e)
    {
        // Closing the main form ends Application.Run, so main returns 0.
        Close();
    }
}
