using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class LauncherTests
{
    /// <summary>
    /// Expected status line whenever the release cannot be verified; both download tests end on it.
    /// </summary>
    const String Failed="Không thể xác minh bản phát hành. Vui lòng kiểm tra kết nối.";
    
    [Fact]
    public void StartShowsTitleStatusButtonsAndEmbeddedLogo()
    {
        using(MainForm form=new MainForm())
        {
            Assert.Equal(ReleaseConfig.Name,form.Text);
            Assert.Contains(form.Controls.OfType<Label>(),l=>l.Text==ReleaseConfig.Name);
            Assert.Contains(form.Controls.OfType<Label>(),l=>l.Text=="Sẵn sàng tải bản phát hành");
            Button[] buttons=form.Controls.OfType<Button>().ToArray();
            // buttons[0] is the download button and buttons[1] the open button, which starts
            // disabled.
            Assert.True(buttons[0].Enabled);
            Assert.False(buttons[1].Enabled);
            Assert.NotNull(form.Controls.OfType<PictureBox>().Single().Image);
        }
    }
    
    // Presses the download button on a shown form and pumps messages until it is enabled again;
    // returns the status line, the open button's state and the requests the stand-in served.
    static Tuple<String,Boolean,String[]> Download(String folder)
    {
        ConcurrentQueue<String> served=new ConcurrentQueue<String>();
        ReleaseServer server=new ReleaseServer(folder,0,served.Enqueue);
        server.Start();
        WebRequest.DefaultWebProxy=new WebProxy("127.0.0.1",server.Port);
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        // Await continuations inside the form post back to this thread, where Application.DoEvents
        // runs them.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try
        {
            using(MainForm form=new MainForm())
            {
                form.Show();
                Button[] buttons=form.Controls.OfType<Button>().ToArray();
                buttons[0].PerformClick();
                Assert.False(buttons[0].Enabled);
                Stopwatch w=Stopwatch.StartNew();
                // After 60 seconds the loop gives up and the asserts run on whatever state the
                // form reached.
                while(!buttons[0].Enabled&&w.Elapsed.TotalSeconds<60){Application.DoEvents();Thread.Sleep(10);}
                // The status label is found only by its Y position of 118, so a layout change
                // breaks this lookup.
                String status=form.Controls.OfType<Label>().Single(l=>l.Location.Y==118).Text;
                return Tuple.Create(status,buttons[1].Enabled,served.ToArray());
            }
        }
        finally{server.Stop();}
    }
    
    [Fact]
    public void SampleReleaseStopsAtTheSignatureCheck()
    {
        Tuple<String,Boolean,String[]> r=Download(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"release"));
        // Only the manifest and the signature are requested, in that order, so the download stops
        // before fetching anything else.
        Assert.Equal(new[]{"GET /release.json 200","GET /release.sig 200"},r.Item3);
        Assert.Equal(Failed,r.Item1);
        Assert.False(r.Item2);
    }
    
    [Fact]
    public void ManifestOverTheCapIsRejectedBeforeTheSignature()
    {
        String folder=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // 16385 spaces is one byte past 16384, so the manifest is rejected after it is fetched and
        // release.sig is never requested.
        File.WriteAllText(Path.Combine(folder,"release.json"),new String(' ',16385));
        File.WriteAllText(Path.Combine(folder,"release.sig"),"AAAA");
        try
        {
            Tuple<String,Boolean,String[]> r=Download(folder);
            Assert.Equal(new[]{"GET /release.json 200"},r.Item3);
            Assert.Equal(Failed,r.Item1);
        }
        finally{Directory.Delete(folder,true);}
    }
}
