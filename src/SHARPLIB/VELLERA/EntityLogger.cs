using System;
using System.Collections.Concurrent;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.Events;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.SimplSharp;
using LogEntryLevel = Crestron.DeviceDrivers.API.LogEntryLevel;
using EntityLogEntryLevel = Crestron.DeviceDrivers.EntityModel.Logging.LogEntryLevel;

namespace VELLERA
{
    /// <summary>
    /// Bridges the driver framework logger callbacks to MyLogger. The driver sets RxDebugEnabled/TxDebugEnabled.
    /// Keeps separate API and Entity logging levels, globally and per component.
    /// </summary>
    public class EntityLogger : IDriverLogger
    {
        public event EventHandler<LogEventArgs> OnLogMessage;
        public event EventHandler<LogEntryLevelChangedArgs> OnLogLevelChanged;

        // Internal state
        private readonly object _lock = new object();
        private LogEntryLevel _apiLoggingLevel = LogEntryLevel.Information; // default
        private EntityLogEntryLevel _entityLoggingLevel = EntityLogEntryLevel.Information; // default

        private readonly ConcurrentDictionary<string, LogEntryLevel> _apiComponentLevels
            = new ConcurrentDictionary<string, LogEntryLevel>();
        private readonly ConcurrentDictionary<string, EntityLogEntryLevel> _entityComponentLevels
            = new ConcurrentDictionary<string, EntityLogEntryLevel>();

        // Per-direction debug toggles
        public bool RxDebugEnabled { get; set; } = false;
        public bool TxDebugEnabled { get; set; } = false;


        #region IDriverLogger Implementation

        /// <summary>
        /// Checks if logging is enabled for a given API severity.
        /// </summary>
        public bool AppLoggerEnabled(LogEntryLevel level)
        {
            return IsApiLevelEnabled(level, _apiLoggingLevel);
        }

        /// <summary>
        /// Checks whether logging is enabled for a Entity severity.
        /// </summary>
        public bool AppLoggerEnabled(EntityLogEntryLevel level)
        {
            return IsEntityLevelEnabled(level, _entityLoggingLevel);
        }

        /// <summary>
        /// Creates a component-scoped logger that forwards to this EntityLogger.
        /// </summary>
        public IComponentLogger GetComponentLogger(string componentType, string componentName)
        {
            string safeType = string.IsNullOrWhiteSpace(componentType) ? "Entity" : componentType;
            string safeName = string.IsNullOrWhiteSpace(componentName) ? "UnknownComponent" : componentName;

            return new ComponentLogger(this, safeType, safeName);
        }

        /// <summary>
        /// Returns the current effective logging level for API callers.
        /// </summary>
        public LogEntryLevel GetLoggingLevel()
        {
            return _apiLoggingLevel;
        }

        EntityLogEntryLevel IDriverLogger.GetLoggingLevel()
        {
            return _entityLoggingLevel;
        }

        /// <summary>
        /// Updates the global API logging level.
        /// </summary>
        public void SetLoggingLevel(LogEntryLevel level)
        {
            lock (_lock)
                _apiLoggingLevel = level;

            RaiseLogLevelChanged();

            MyLogger.LogDebug("EntityLogger", $"[INFO] API logging level set to {level}");
        }

        /// <summary>
        /// Updates the logging level for a specific component (by name) using the API severity enum.
        /// </summary>
        public void SetLoggingLevel(LogEntryLevel level, string componentName)
        {
            string key = string.IsNullOrWhiteSpace(componentName) ? "UnknownComponent" : componentName;
            _apiComponentLevels.AddOrUpdate(key, level, (_, __) => level);

            RaiseLogLevelChanged();

            MyLogger.LogDebug("EntityLogger", $"[INFO] API logging level for {key} set to {level}");
        }

        /// <summary>
        /// Updates the global Entity framework level.
        /// </summary>
        public void SetLoggingLevel(EntityLogEntryLevel level)
        {
            lock (_lock)
                _entityLoggingLevel = level;

            RaiseLogLevelChanged();

            MyLogger.LogDebug("EntityLogger", $"[INFO] Entity logging level set to {level}");
        }

        /// <summary>
        /// Updates the Entity logging level for a specific component (by name).
        /// </summary>
        public void SetLoggingLevel(EntityLogEntryLevel level, string componentName)
        {
            string key = string.IsNullOrWhiteSpace(componentName) ? "UnknownComponent" : componentName;
            _entityComponentLevels.AddOrUpdate(key, level, (_, __) => level);

            RaiseLogLevelChanged();

            MyLogger.LogDebug("EntityLogger", $"[INFO] Entity logging level for {key} set to {level}");
        }

        /// <summary>
        /// Routes an API log call to MyLogger when its level is enabled.
        /// </summary>
        public void Log(LogEntryLevel level, string message, params object[] args)
        {
            if (!AppLoggerEnabled(level))
                return;

            string formatted = FormatMessage(message, args);
            MyLogger.LogDebug("EntityLogger", $"[{MapApiLevel(level)}] {formatted}");
        }

        /// <summary>
        /// Generic message-based log pipeline. This is where framework events (e.g., Entity offline/online, comms requests) are routed.
        /// </summary>
        public void LogMessage(LogEventArgs message, bool frameworkLog, bool appLog)
        {
            if (message is null)
                return;

            string text = message.Message ?? string.Empty;

            // Route framework + app messages to MyLogger
            MyLogger.LogDebug("EntityLogger", $"[INFO] [Framework:{frameworkLog}] [App:{appLog}] {text}");

            // Also forward to any external subscribers
            OnLogMessage?.Invoke(this, message);
        }
        #endregion

        #region Helpers

        private void RaiseLogLevelChanged()
        {
            var handler = OnLogLevelChanged;
            if (handler is null)
                return;

            try
            {
                // Listeners receive no event arguments.
                handler(this, null);
            }
            catch
            {
                // never let logging crash the driver
            }
        }

        private static string FormatMessage(string message, params object[] args)
        {
            if (string.IsNullOrEmpty(message))
                return string.Empty;

            if (args is null || args.Length == 0)
                return message;

            try
            {
                return string.Format(message, args);
            }
            catch
            {
                // If formatting fails, avoid throwing and just return the raw message.
                return message;
            }
        }

        /// <summary>
        /// API-level filter.
        /// </summary>
        private bool IsApiLevelEnabled(LogEntryLevel requested, LogEntryLevel current)
        {
            return GetApiSeverity(requested) >= GetApiSeverity(current);
        }

        /// <summary>
        /// Entity/framework filter.
        /// </summary>
        private bool IsEntityLevelEnabled(EntityLogEntryLevel requested, EntityLogEntryLevel current)
        {
            return GetEntitySeverity(requested) >= GetEntitySeverity(current);
        }

        /// <summary>
        /// API-level severity mapping by level name; unknown names count as Information.
        /// </summary>
        private static int GetApiSeverity(LogEntryLevel level)
        {
            switch (level.ToString().ToLowerInvariant())
            {
                case "trace": return 0;
                case "debug": return 1;
                case "info":
                case "information": return 2;
                case "notice": return 3;
                case "warning":
                case "warn": return 4;
                case "error": return 5;
                case "fatal":
                case "critical": return 6;
                default: return 2;
            }
        }

        /// <summary>
        /// Entity/framework severity mapping by level name; unknown names count as Information.
        /// </summary>
        private static int GetEntitySeverity(EntityLogEntryLevel level)
        {
            switch (level.ToString().ToLowerInvariant())
            {
                case "trace": return 0;
                case "debug": return 1;
                case "info":
                case "information": return 2;
                case "notice": return 3;
                case "warning":
                case "warn": return 4;
                case "error": return 5;
                case "fatal":
                case "critical": return 6;
                default: return 2;
            }
        }

        private static string MapApiLevel(LogEntryLevel level)
        {
            string s = level.ToString().ToUpperInvariant();
            switch (s)
            {
                case "TRACE": return "TRACE";
                case "DEBUG": return "DEBUG";
                case "INFO":
                case "INFORMATION": return "INFO";
                case "WARNING":
                case "WARN": return "NOTICE";
                case "ERROR": return "ERROR";
                case "FATAL":
                case "CRITICAL": return "ERROR";
                default: return "INFO";
            }
        }

        #endregion
    }
}
