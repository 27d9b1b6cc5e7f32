// Stand-in for the release server, which cannot be reached from here. It listens on 127.0.0.1
// as an HTTP proxy, answers CONNECT to launcher-downloads.example:443, speaks TLS as that host
// with the certificate in stubs/, and serves each GET path from a folder.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

internal sealed class ReleaseServer
{
    readonly TcpListener listener;
    readonly X509Certificate2 certificate=new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"launcher-downloads.example.pfx"),"stand-in");
    readonly String folder;
    readonly Action<String> log;
    
    internal ReleaseServer(String folder,Int32 port,Action<String> log)
    {
        this.folder=folder;this.log=log;
        listener=new TcpListener(IPAddress.Loopback,port);
    }
    
    internal Int32 Port{get{return ((IPEndPoint)listener.LocalEndpoint).Port;}}
    
    internal void Start()
    {
        listener.Start();
        Task.Run(async()=>{while(true){TcpClient c=await listener.AcceptTcpClientAsync();_=Task.Run(()=>Serve(c));}});
    }
    
    internal void Stop()
    {
        listener.Stop();
    }
    
    // Reads byte by byte, so nothing of the TLS handshake that follows CONNECT is taken.
    static String ReadLine(Stream s)
    {
        StringBuilder b=new StringBuilder();Int32 c;
        while((c=s.ReadByte())>=0&&c!='\n') if(c!='\r')b.Append((Char)c);
        return b.ToString();
    }
    
    static String ReadRequest(Stream s)
    {
        String first=ReadLine(s);
        while(ReadLine(s).Length>0){}
        return first;
    }
    
    static void Write(Stream s,String head,Byte[] body)
    {
        Byte[] h=Encoding.ASCII.GetBytes(head+"\r\n\r\n");
        s.Write(h,0,h.Length);s.Write(body,0,body.Length);s.Flush();
    }
    
    void Serve(TcpClient c)
    {
        try
        {
            using(c) using(NetworkStream n=c.GetStream())
            {
                if(!ReadRequest(n).StartsWith("CONNECT launcher-downloads.example:443 "))
                {
                    Write(n,"HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0",new Byte[0]);return;
                }
                Write(n,"HTTP/1.1 200 Connection established",new Byte[0]);
                using(SslStream t=new SslStream(n))
                {
                    t.AuthenticateAsServer(certificate,false,System.Security.Authentication.SslProtocols.Tls12,false);
                    String[] request=ReadRequest(t).Split(' ');
                    String file=Path.Combine(folder,Uri.UnescapeDataString(request[1].TrimStart('/')));
                    Boolean found=request[0]=="GET"&&File.Exists(file);
                    log(request[0]+" "+request[1]+(found?" 200":" 404"));
                    Byte[] body=found?File.ReadAllBytes(file):new Byte[0];
                    Write(t,(found?"HTTP/1.1 200 OK":"HTTP/1.1 404 Not Found")+"\r\nContent-Length: "+body.Length+"\r\nConnection: close",body);
                }
            }
        }
        catch(Exception e){log("failed: "+e.Message);}
    }
    
    // Usage: ReleaseServer.exe <folder> [port]
    static void Main(String[] args)
    {
        ReleaseServer server=new ReleaseServer(args[0],args.Length>1?Int32.Parse(args[1]):8080,Console.WriteLine);
        server.Start();
        Console.WriteLine("Release stand-in on http://127.0.0.1:"+server.Port+"/ serving "+Path.GetFullPath(args[0]));
        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }
}
