/*
 * Checks that GestoresConnectionXml.ApplyTo fills options.Gestores from a conexao.xml and that it
 * throws when the file is missing.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TalneLor.Gestores;
using TalneLor.Runtime;

namespace VelsaNia.Tests;

public sealed class GestoresConnectionXmlTests
{
    [Fact]
    public void DefaultRowWinsAndAHostPortOverridesThePort()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "conexao.xml");
        // The second row has FLG_DEF="t" and is chosen over the first. Its attribute name is in
        // lower case and its server is padded, and the port 5433 written in the server overrides
        // NUM_POR 5432.
        File.WriteAllText(path, """
            <DATAPACKET><ROWDATA>
              <ROW NOM_SVR="primeiro" NOM_DB="outro"/>
              <ROW nom_svr=" db01:5433 " NUM_POR="5432" NOM_DB="gestores" FLG_DEF="t"/>
            </ROWDATA></DATAPACKET>
            """);
        var options = new EngineOptions();
        options.Gestores.ConnectionXmlPath = path;

        GestoresConnectionXml.ApplyTo(options, NullLogger.Instance);

        Assert.Equal(("db01", 5433, "gestores"), (options.Gestores.Host, options.Gestores.Port, options.Gestores.Database));
    }

    [Fact]
    public void MissingConnectionFileStopsTheSetup()
    {
        var configured = new EngineOptions();
        configured.Gestores.ConnectionXmlPath = Path.Combine(Path.GetTempPath(), "nao-existe", "conexao.xml");

        Assert.Throws<FileNotFoundException>(() => GestoresConnectionXml.ApplyTo(configured, NullLogger.Instance));
        // Even with no path set, ApplyTo is expected to throw FileNotFoundException rather than
        // keep the defaults.
        Assert.Throws<FileNotFoundException>(() => GestoresConnectionXml.ApplyTo(new EngineOptions(), NullLogger.Instance));
    }
}
