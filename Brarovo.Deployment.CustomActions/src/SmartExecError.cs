using System;
using System.Xml.Serialization;
using WixToolset.Dtf.WindowsInstaller;

namespace Brarovo.Deployment.CustomActions
{
    /// <summary>
    /// Уровень важности сообщения: старший байт типа сообщения установщика.
    /// </summary>
    public enum ExecErrorSeverityLevel
    {
        Fatal = 0,
        Error = 1,
        Warning = 2,
        UserRequest = 3,
        Info = 4
    }

    /// <summary>
    /// Сообщение, которое показывается для кода результата команды.
    /// </summary>
    [Serializable]
    public sealed class SmartExecError
    {
        public static readonly SmartExecError Success = new SmartExecError(0, (int)InstallMessage.Info, string.Empty);

        public SmartExecError()
        {
        }

        public SmartExecError(int error, int type, string message)
        {
            Error = error;
            Type = type;
            Message = message;
        }

        /// <summary>
        /// Код результата команды.
        /// </summary>
        public int Error { get; set; }

        /// <summary>
        /// Тип сообщения установщика: вид сообщения в старшем байте, кнопки в младших битах.
        /// </summary>
        public int Type { get; set; }

        public string Message { get; set; }

        [XmlIgnore]
        public ExecErrorSeverityLevel Severity => (ExecErrorSeverityLevel)((uint)Type >> 24);
    }
}
