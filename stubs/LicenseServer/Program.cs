// Stand-in for the vendor's licence server, which can't be had. It listens on the address given on
// its command line, such as http://127.0.0.1:5080/, and refuses every request of the protocol
// (POST activate, validate, trial, deactivate), and any other, with 403 and {"message": "..."}. It never accepts.
using System.Net;
using System.Text;

namespace LicenseServer;

public static class Program
{
    public static void Main(string[] args)
    {
        using HttpListener listener = Start(args[0]);
        Console.WriteLine("Licence server stand-in refusing every request on " + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>
    /// Answers requests in the background until the listener is closed.
    /// </summary>
    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                Refuse(context);
            }
        });
        return listener;
    }

    private static void Refuse(HttpListenerContext context)
    {
        string request = Path.GetFileName(context.Request.Url!.AbsolutePath);
        context.Response.StatusCode = 403;
        context.Response.ContentType = "application/json";
        byte[] body = Encoding.UTF8.GetBytes($"{{\"message\":\"The license server refused the {request} request.\"}}");
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }
}
