using System;
using System.Net.Mail;

namespace Brarovo.Framework.Common.Email
{
    /// <summary>
    /// Содержит полезные методы для упрощения работы с email-адресами.
    /// </summary>
    public class EmailUtils
    {
        /// <summary>
        /// Определяет, является ли строка корректным email-адресом.
        /// </summary>
        /// <param name="email">Проверяемая строка.</param>
        /// <returns>Является ли строка корректным email-адресом.</returns>
        public static bool IsValid(string email)
        {
            try
            {
                // MailAddress throws on null, empty or malformed text, and also accepts
                // display-name forms.
                new MailAddress(email);
                return true;
            }
            catch (Exception)
            {
                // Any constructor exception means invalid.
                return false;
            }
        }
    }
}
