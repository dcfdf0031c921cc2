/*
 * Finds the local Gestores connection XML file and copies its host, port and database into
 * EngineOptions. ApplyTo resolves the path: first the configured path, then a fixed list of
 * candidates, then any conex*.xml file in four folders. Load then picks the ROW element flagged as
 * default, or else the first ROW, and Read pulls attribute values by several alternative names. A
 * missing file, or a missing host or database, stops startup with an exception.
 */
using System.Globalization;
using System.Xml.Linq;
using TalneLor.Runtime;

namespace TalneLor.Gestores;

public static class GestoresConnectionXml
{
    /// <summary>
    /// Checked in this order before the wildcard search, and the first path that exists wins, so
    /// within a folder the accented file name is preferred over its plain spellings.
    /// </summary>
    private static readonly string[] DefaultPaths =
    [
        @"C:\gestor\conexão.xml",
        @"C:\gestor\conexao.xml",
        @"C:\gestor\Conexao.xml",
        @"C:\gestor\Gestores\conexão.xml",
        @"C:\gestor\Gestores\conexao.xml",
        @"C:\gestor\Gestores\Conexao.xml",
        @"C:\Gestor\conexão.xml",
        @"C:\Gestor\conexao.xml",
        @"C:\Gestor\Conexao.xml",
        @"C:\Gestor\Gestores\conexão.xml",
        @"C:\Gestor\Gestores\conexao.xml",
        @"C:\Gestor\Gestores\Conexao.xml"
    ];

    /// <summary>
    /// Changes options.Gestores in place. It also replaces ConnectionXmlPath with the resolved
    /// path, so later readers see which file was used. When no file is found it throws instead of
    /// keeping any configured host values.
    /// </summary>
    public static void ApplyTo(EngineOptions options, ILogger logger)
    {
        var path = ResolvePath(options.Gestores.ConnectionXmlPath);
        if (path is null)
        {
            logger.LogCritical("Arquivo de conexao local do Gestores nao encontrado. O GarrobexEngine V2 exige esse arquivo e nao usa fallback para servidor/banco. Informe GarrobexEngine:Gestores:ConnectionXmlPath ou crie C:\\gestor\\conexao.xml, C:\\gestor\\Conexao.xml, C:\\gestor\\Gestores\\conexao.xml ou C:\\gestor\\Gestores\\Conexao.xml.");
            throw new FileNotFoundException("Arquivo de conexao local do Gestores nao encontrado. O GarrobexEngine V2 exige esse arquivo e nao usa fallback para servidor/banco. Informe GarrobexEngine:Gestores:ConnectionXmlPath ou crie C:\\gestor\\conexao.xml, C:\\gestor\\Conexao.xml, C:\\gestor\\Gestores\\conexao.xml ou C:\\gestor\\Gestores\\Conexao.xml.");
        }

        var connection = Load(path);
        options.Gestores.ConnectionXmlPath = path;
        options.Gestores.Host = connection.Host;
        options.Gestores.Port = connection.Port;
        options.Gestores.Database = connection.Database;
        logger.LogInformation("Conexao Gestores carregada de {Path}: {Host}:{Port}/{Database}.", path, options.Gestores.Host, options.Gestores.Port, options.Gestores.Database);
    }

    private static GestoresXmlConnection Load(string path)
    {
        var document = XDocument.Load(path);
        // Prefers a ROW whose default flag is set. If none qualifies, it takes the first ROW
        // anywhere in the document. Element names are matched case-insensitively by local name, so
        // namespaces are ignored.
        var row = document
            .Descendants()
            .FirstOrDefault(IsDefaultConnectionRow)
            ?? document.Descendants().FirstOrDefault(element => NameEquals(element, "ROW"));
        if (row is null)
        {
            throw new InvalidOperationException("Arquivo de conexao sem linha ROW: " + path);
        }

        // Each field accepts several attribute names, tried left to right, and the first non-blank
        // value is used.
        var host = Read(row, "NOM_SVR", "HOST", "SERVER", "SERVIDOR");
        var portText = Read(row, "NUM_POR", "PORT", "PORTA");
        var database = Read(row, "NOM_DB", "DATABASE", "BANCO", "DB");
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new InvalidOperationException("Host nao encontrado no arquivo de conexao: " + path);
        }

        if (string.IsNullOrWhiteSpace(database))
        {
            throw new InvalidOperationException("Banco nao encontrado no arquivo de conexao: " + path);
        }
        // A missing or non-numeric port falls back to 5432.
        var port = int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedPort) ? parsedPort : 5432;
        // A port written into the host overrides the port attribute. For NOM_SVR="db01:6543" and
        // NUM_POR="5432", the host becomes db01 and the port 6543. If the text after the colon is
        // not a number, the earlier port stays, but the host is still cut at the colon.
        if (host.Contains(':', StringComparison.Ordinal))
        {
            var parts = host.Split(':', 2);
            host = parts[0];
            if (int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedPort))
            {
                port = parsedPort;
            }
        }

        return new GestoresXmlConnection(host.Trim(), port, database.Trim());
    }

    /// <summary>
    /// A configured path must exist or an exception is thrown, and only a blank setting starts the
    /// search of default locations. Returns null when nothing is found, which ApplyTo turns into an
    /// exception.
    /// </summary>
    private static string? ResolvePath(string configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            if (File.Exists(configuredPath))
            {
                return configuredPath;
            }

            throw new FileNotFoundException("Arquivo de conexao local do Gestores informado em ConnectionXmlPath nao encontrado: " + configuredPath);
        }

        foreach (var path in DefaultPaths)
        {
            if (File.Exists(path))
            {
                return path;
            }
        }

        foreach (var directory in new[] { @"C:\gestor", @"C:\gestor\Gestores", @"C:\Gestor", @"C:\Gestor\Gestores" })
        {
            if (!Directory.Exists(directory))
            {
                continue;
            }

            // Sorting by name keeps the choice stable when a folder holds several matches. For
            // example, conexao.xml sorts before conexao2.xml because '.' orders before '2'.
            var file = Directory.EnumerateFiles(directory, "conex*.xml", SearchOption.TopDirectoryOnly)
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            if (file is not null)
            {
                return file;
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts S, 1, T or TRUE in any case, read from FLG_DEF, DEFAULT or PADRAO. Any other value,
    /// including a missing flag, means the row is not the default.
    /// </summary>
    private static bool IsDefaultConnectionRow(XElement element)
    {
        if (!NameEquals(element, "ROW"))
        {
            return false;
        }

        var flag = Read(element, "FLG_DEF", "DEFAULT", "PADRAO");
        return flag.Equals("S", StringComparison.OrdinalIgnoreCase)
            || flag.Equals("1", StringComparison.OrdinalIgnoreCase)
            || flag.Equals("T", StringComparison.OrdinalIgnoreCase)
            || flag.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
    }

    private static bool NameEquals(XElement element, string name) =>
        element.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads only attributes, never child elements, and trims each value. Returns an empty string,
    /// never null, when no listed attribute has a non-blank value, so callers test the result with
    /// IsNullOrWhiteSpace.
    /// </summary>
    private static string Read(XElement element, params string[] names)
    {
        foreach (var name in names)
        {
            var value = element.Attributes().FirstOrDefault(attribute => attribute.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value.Trim();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    private sealed record GestoresXmlConnection(string Host, int Port, string Database);
}
