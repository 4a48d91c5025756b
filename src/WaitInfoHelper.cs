using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NLog;
using priteZaCommon.Model.Sql;

namespace quateRo
{
    /// <summary>
    /// Describes SQL Server wait types from WaitTypes.xml beside the program: each wait type's
    /// category and description. Read on first use.
    /// </summary>
    public class WaitInfoHelper
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string _file;
        private Dictionary<string, WaitStatInfo> _waits;

        public WaitInfoHelper() : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WaitTypes.xml"))
        {
        }

        public WaitInfoHelper(string file)
        {
            _file = file;
        }

        /// <summary>
        /// The wait type's entry, or null for a type the file doesn't describe.
        /// </summary>
        public WaitStatInfo LookupWaitStat(string waitType)
        {
            if (_waits == null) _waits = Load();
            if (waitType != null && _waits.TryGetValue(waitType, out var info)) return info;
            logger.Info("Unknown wait type: " + waitType);
            return null;
        }

        public string LookupWaitDescription(string waitType)
        {
            return LookupWaitStat(waitType)?.Description ?? "Unknown Type";
        }

        private Dictionary<string, WaitStatInfo> Load()
        {
            if (!File.Exists(_file))
            {
                logger.Error("Wait type descriptions not found: " + _file);
                return new Dictionary<string, WaitStatInfo>();
            }
            return XElement.Load(_file).Elements("Wait").Select(w => new WaitStatInfo
            {
                WaitType = (string)w.Attribute("Type"),
                Category = (string)w.Attribute("Category"),
                Description = (string)w.Attribute("Description")
            }).ToDictionary(w => w.WaitType, StringComparer.OrdinalIgnoreCase);
        }
    }
}
