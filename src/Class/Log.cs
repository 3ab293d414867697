using log4net;

namespace BelsaTix.Class
{
    /// <summary>
    /// The site's loggers, configured by the log4net section of Web.config.
    /// </summary>
    public static class Log
    {
        public static readonly ILog General = LogManager.GetLogger("General");
    }
}
