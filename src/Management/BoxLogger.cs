/*
 * Writes a Start log line when built and an End line when disposed, so a using block brackets its
 * work in the log.
 */
using zenmerio.rdr.common;
using System;

namespace rdrjob.Management
{

    class BoxLogger : IDisposable
    {
        private readonly string _name;

        public BoxLogger(string name)
        {
            _name = name;
            zenmerio.rdr.common.Logger.Information(string.Format("Start ({0})", name));
        }

        public void Dispose()
        {
            zenmerio.rdr.common.Logger.Information(string.Format("End ({0})", _name));
        }
    }
}
