/*
 * Plain holders for a client name and version, and for a session id with a command URL.
 */
namespace RenvoDex.Data;

public class Version
{
    public string client = "A-Trust Client";
    public string version = "1.0.0.0";
}

public class Start
{
    public string sessionid { get; set; }
    public string cmdurl { get; set; }
}
