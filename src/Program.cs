/*
 * Downloads a release manifest and its detached signature from one fixed HTTPS origin, checks the
 * signature against an embedded RSA public key, and then checks the manifest fields against
 * compiled-in constants. The download button runs Download on a worker thread. It fetches the
 * executable the manifest names and compares its length and SHA-256 with the manifest. It refuses
 * a revision lower than the highest one recorded in the current user's registry, then stores the
 * file under local application data. Download leaves the saved path and expected hash in two
 * fields, and the open button needs both before it can launch anything.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// JSON shape of release.json, deserialized only after the signature over the raw bytes has been
/// verified.
/// </summary>
[DataContract]
internal sealed class Release
{
    [DataMember(Name="app_id")] public String App;
    [DataMember(Name="build_id")] public String Build;
    [DataMember(Name="revision")] public Int32 Revision;
    [DataMember(Name="exe_file")] public String File;
    [DataMember(Name="exe_sha256")] public String Hash;
    [DataMember(Name="exe_bytes")] public Int64 Bytes;
    [DataMember(Name="schema")] public Int32 Schema;
}

internal static class ReleaseConfig
{
    internal const String Name="ZentaRio Emoq 4Leagends";
    internal const String AppId="emoq4le";
    internal const String BuildId="EMOQ4LE_V1_20261207";
    internal const String Exe="ZentaRio_Emoq_4Leagends.exe";
    internal const String BaseUrl="https://launcher-downloads.example/";
    
    internal const String Modulus="2u295+ciz/jUpyB/5WQZRt4bZR/+yHpAUUS4qy5gkXOI3ikpC4kAC76cje2NgtqnPD9OngPDr7B1MqYsvU/Sozb9Iq6Wm8Hl1DvR6+jsNGwDNbpy0OPyh6ES6UwtosRTtFfCNZ2SFjg9HDORRx2yKfoWFPbvo5NnY6tc+fGuQK9cFqKw1Fa6Yhd+OdzWL0zBC9ltZ/GXWHsDXFMMSDlO+D6RJdnU4rn0APmXm7mPtQxGx4TA6zkpyWqEXGiYtUFEdx/5Uo27TqrCureBDj5weTYP3atiZs/6hovACCWpxTWZT3/2EeNv1Sclu0R121zjttyucWJNmghw/3DcolIelXE1pYgnXW8mocYO29NLrPBI8G0tSUl9cXUgPJXLXjQIRJdsEHkvh8h2se/W3WU78jFnvErBXyFzD1NQajpCsbyUKNmT3Eid23hVpCWoEV+tQ28Tiii8r2Kjaems3vrChcFwpOdNNi2PdItl17qI7gj6Z5SZH4J5snqRPnzy1M/5";
    
    internal const String Exponent="AQAB";
    internal static readonly Color Accent=Color.FromArgb(102,220,210);
}

internal sealed class MainForm:Form
{
    readonly Button download=new Button();
    readonly Button open=new Button();
    readonly Label status=new Label();
    /// <summary>
    /// Byte cap used both as the read limit for the executable and as the upper bound on the
    /// manifest's declared size.
    /// </summary>
    const Int32 Limit=26214400;
    /// <summary>
    /// Both stay null until a Download succeeds; they are written on the worker thread and read by
    /// the open handler on the UI thread.
    /// </summary>
    String saved,expectedHash;
    
    static Byte[] Get(String path,Int32 max)
    {
        // Resolving against BaseUrl means an absolute URL or a path with another host would change
        // the target, so the next check rejects anything that is not https on the same host and
        // port 443.
        Uri b=new Uri(ReleaseConfig.BaseUrl),e=new Uri(b,path);
        
        if(e.Scheme!="https"||e.Host!=b.Host||e.Port!=443) throw new InvalidDataException("Invalid origin");
        
        HttpWebRequest r=(HttpWebRequest)WebRequest.Create(e);
        
        // With redirects off, every response comes from the checked origin, and a redirect status
        // then fails the OK check below.
        r.AllowAutoRedirect=false;r.Timeout=30000;r.ReadWriteTimeout=30000;
        using(HttpWebResponse y=(HttpWebResponse)r.GetResponse())
        {
            // ContentLength is -1 when the server omits it, which passes here, so the read loop
            // enforces max as well.
            if(y.StatusCode!=HttpStatusCode.OK||y.ContentLength>max) throw new InvalidDataException("Invalid response");
            using(Stream s=y.GetResponseStream()) using(MemoryStream m=new MemoryStream())
            {
                Byte[] x=new Byte[16384];Int32 n;
                while((n=s.Read(x,0,x.Length))>0)
                {
                    // Checked before writing, so the buffer never grows past max bytes.
                    if(m.Length+n>max) throw new InvalidDataException("File too large");
                    m.Write(x,0,n);
                }
                return m.ToArray();
            }
        }
    }
    
    static String Hash(Byte[] b)
    {
        // Produces 64 lowercase hex digits without dashes, the same form the manifest regex
        // demands.
        using(SHA256 a=SHA256.Create())return BitConverter.ToString(a.ComputeHash(b)).Replace("-","").ToLowerInvariant();
    }
    
    static Release Manifest()
    {
        // The signature file is base64 text, and it is trimmed so a trailing newline does not
        // break decoding.
        Byte[] j=Get("release.json",16384),s=Convert.FromBase64String(Encoding.ASCII.GetString(Get("release.sig",2048)).Trim());
        
        using(RSACryptoServiceProvider r=new RSACryptoServiceProvider(3072,new CspParameters(24)))
        {
            // Keeps the imported public key from being stored in a key container.
            r.PersistKeyInCsp=false;
            r.ImportParameters(new RSAParameters{
                Modulus=Convert.FromBase64String(ReleaseConfig.Modulus),
                Exponent=Convert.FromBase64String(ReleaseConfig.Exponent)});
            // Verification covers the exact bytes later deserialized, so the parser only ever sees
            // signed content.
            if(!r.VerifyData(j,CryptoConfig.MapNameToOID("SHA256"),s)) throw new InvalidDataException("Invalid signature");
        }
        
        Release m;
        using(MemoryStream k=new MemoryStream(j))m=(Release)new DataContractJsonSerializer(typeof(Release)).ReadObject(k);
        // A validly signed manifest for another app, build or schema is still refused. File must
        // equal "releases/<Revision>/" plus the exe name; for example, revision 3 requires
        // "releases/3/ZentaRio_Emoq_4Leagends.exe".
        if(m==null||m.Schema!=1||m.App!=ReleaseConfig.AppId||m.Build!=ReleaseConfig.BuildId||m.Revision<1||
           m.File!="releases/"+m.Revision.ToString(CultureInfo.InvariantCulture)+"/"+ReleaseConfig.Exe||
           m.Bytes<1024||m.Bytes>Limit||m.Hash==null||!Regex.IsMatch(m.Hash,"^[0-9a-f]{64}$")) 
            throw new InvalidDataException("Manifest mismatch");
        
        return m;
    }
    
    void Download()
    {
        // Length and hash are checked before anything touches the disk.
        Release m=Manifest();Byte[] b=Get(m.File,Limit);
        if(b.LongLength!=m.Bytes||Hash(b)!=m.Hash)throw new InvalidDataException("Hash mismatch");
        
        using(RegistryKey k=Registry.CurrentUser.CreateSubKey(@"Software\ZentaRio\4Leagends\"+ReleaseConfig.AppId))
        {
            // A missing value reads as 0, so the first run accepts any revision from 1 up. An
            // equal revision is allowed, so the same release can be downloaded again.
            Int32 highest=Convert.ToInt32(k.GetValue("HighestRevision",0));
            if(m.Revision<highest)throw new InvalidDataException("Older revision");
            
            // The temporary file sits in the target directory under a random name, so the Move
            // stays within one directory.
            String d=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZentaRio","4Leagends",ReleaseConfig.AppId,m.Revision.ToString()),f=Path.Combine(d,ReleaseConfig.Exe),t=Path.Combine(d,Guid.NewGuid().ToString("N")+".download");
            Directory.CreateDirectory(d);
            try
            {
                File.WriteAllBytes(t,b);
                // An existing file is kept only if its hash matches. Otherwise this throws, and
                // the registry and fields are left unchanged. The finally block removes the
                // temporary file in every case.
                if(File.Exists(f))
                {
                    if(Hash(File.ReadAllBytes(f))!=m.Hash)throw new InvalidDataException("Existing file differs");
                }
                else File.Move(t,f);
            }
            finally{if(File.Exists(t))File.Delete(t);}
            
            // Raised only after the file is in place, so a failed attempt never lifts the revision
            // floor.
            k.SetValue("HighestRevision",m.Revision,RegistryValueKind.DWord);
            saved=f;expectedHash=m.Hash;
        }
    }
    
    public MainForm()
    {
        Text=ReleaseConfig.Name;ClientSize=new Size(500,300);StartPosition=FormStartPosition.CenterScreen;
        BackColor=Color.FromArgb(15,20,31);ForeColor=Color.White;Font=new Font("Segoe UI",11);
        FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;
        
        PictureBox logo=new PictureBox{Location=new Point(24,25),Size=new Size(64,64),SizeMode=PictureBoxSizeMode.Zoom};
        // A missing logo resource leaves the box empty. The image is copied into a new Bitmap
        // because the stream it came from is disposed.
        using(Stream s=typeof(MainForm).Assembly.GetManifestResourceStream("ZentaRioLogo.png")) if(s!=null)using(Image i=Image.FromStream(s))logo.Image=new Bitmap(i);
        Controls.Add(logo);
        
        Controls.Add(new Label{Text=ReleaseConfig.Name,Location=new Point(100,26),Size=new Size(385,37),Font=new Font("Segoe UI Semibold",19),ForeColor=Color.White});
        Controls.Add(new Label{Text="Tải ứng dụng",Location=new Point(100,68),Size=new Size(385,24),ForeColor=Color.Silver});
        
        status.Text="Sẵn sàng tải bản phát hành";status.Location=new Point(24,118);status.Size=new Size(452,58);Controls.Add(status);
        download.Text="Tải và kiểm tra";download.Location=new Point(24,188);download.Size=new Size(220,50);download.FlatStyle=FlatStyle.Flat;download.BackColor=ReleaseConfig.Accent;download.ForeColor=Color.FromArgb(15,20,31);Controls.Add(download);
        open.Text="Mở ứng dụng";open.Location=new Point(256,188);open.Size=new Size(220,50);open.FlatStyle=FlatStyle.Flat;open.BackColor=Color.FromArgb(41,52,72);open.ForeColor=Color.White;open.Enabled=false;Controls.Add(open);
        
        // Both buttons are disabled while work runs. Any exception shows only a generic message.
        // Open is re-enabled only after a successful Download.
        download.Click+=async(sender,e)=>{
            download.Enabled=false;open.Enabled=false;status.Text="Đang tải và xác minh chữ ký…";
            try{await Task.Run(()=>Download());status.Text="Đã xác minh bản phát hành. Bạn có thể mở ứng dụng.";open.Enabled=true;}
            catch{status.Text="Không thể xác minh bản phát hành. Vui lòng kiểm tra kết nối.";}
            finally{download.Enabled=true;}};
        
        open.Click+=(sender,e)=>{
            try
            {
                // The file is rehashed at launch, so one changed after download is not started.
                // The bare exception is caught below.
                if(saved==null||Hash(File.ReadAllBytes(saved))!=expectedHash)throw new InvalidDataException();
                ProcessStartInfo info=new ProcessStartInfo(saved);
                info.UseShellExecute=true;info.WorkingDirectory=Path.GetDirectoryName(saved);
                Process.Start(info);
            }
            catch{status.Text="Không thể mở ứng dụng đã xác minh.";}};
    }
    
    [STAThread]
    public static void Main()
    {
        // Sets TLS 1.2 as the protocol for the web requests made by Get.
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new MainForm());
    }
}
