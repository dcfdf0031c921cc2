// The shortest typed client that Program.cs's AddHttpClient<RemoteXmlExportClient>() needs: no file
// says what the XML export does.
namespace VelsaNia;

public sealed class RemoteXmlExportClient
{
    public RemoteXmlExportClient(HttpClient httpClient)
    {
    }
}
