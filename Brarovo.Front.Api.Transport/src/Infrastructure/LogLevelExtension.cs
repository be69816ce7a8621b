/*
 * Adds In, which tells whether a log level equals any of the given levels.
 */
using System;
using System.Linq;
using braratroTransport.TransportService.Contracts;

namespace Brarovo.Front.Api.Transport.Infrastructure {
	internal static class LogLevelExtension {

		public static bool In(this LogLevel logLevel, params LogLevel[] logLevels) {
			return logLevels.Contains(logLevel);
		}

	}

}
