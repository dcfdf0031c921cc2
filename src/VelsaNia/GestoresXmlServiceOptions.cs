/*
 * Settings holding a state file path, a work directory and two polling delays, in seconds.
 */
namespace VelsaNia;

public sealed class GestoresXmlServiceOptions
{
    public string ActivationStatePath { get; set; } = string.Empty;

    public string WorkDir { get; set; } = string.Empty;

    public int PollIntervalSeconds { get; set; } = 20;

    public int EmptyPollIntervalSeconds { get; set; } = 60;
}
