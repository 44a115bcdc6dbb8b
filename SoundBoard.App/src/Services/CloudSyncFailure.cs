/*
 * An exception that carries a short sync error code built from the failed request's path and HTTP
 * status. GetCode maps any exception to a code. It first looks for a CloudSyncFailure anywhere in
 * the inner chain, then for a timeout or HTTP error in that chain, and only then checks the outer
 * exception's type. Describe formats that code together with the message.
 */
using System.Net.Http;
using System.Text.Json;

namespace SoundBoard.App.Services;

public sealed class CloudSyncFailure : InvalidOperationException
{
    public string Code{get;}
    public CloudSyncFailure(string message,HttpResponseMessage response):base(message)
    {
        // Absolute URIs use their path. Relative ones drop the query by hand. Without a request
        // the path is empty and becomes "/".
        var path=response.RequestMessage?.RequestUri is {} uri
            ? (uri.IsAbsoluteUri ? uri.AbsolutePath : uri.OriginalString.Split('?')[0])
            : "";
        path="/"+path.TrimStart('/');
        // SYNC-<operation>-<HTTP status>.
        var operation=path.Contains("/sharing/dmx/",StringComparison.OrdinalIgnoreCase)?220
            :path.Contains("/sharing/",StringComparison.OrdinalIgnoreCase)?210
            :path.Contains("/files",StringComparison.OrdinalIgnoreCase)?310
            :path.Contains("/snapshots",StringComparison.OrdinalIgnoreCase)?410:100;
        Code=$"SYNC-{operation}-{(int)response.StatusCode}";
    }
    public static string GetCode(Exception error)
    {
        for(var e=error;e!=null;e=e.InnerException) if(e is CloudSyncFailure failure) return failure.Code;
        for(var e=error;e!=null;e=e.InnerException){
            if(e is TimeoutException) return "SYNC-002"; if(e is HttpRequestException) return "SYNC-001"; }
        return error switch{
            UnauthorizedAccessException=>"SYNC-003",InvalidDataException or JsonException=>"SYNC-005",
            IOException=>"SYNC-004",InvalidOperationException=>"SYNC-006",_=>"SYNC-999"};
    }
    public static string Describe(Exception error)=>DesktopText.Format("Sync_ErrorCode",GetCode(error),error.Message);
}
