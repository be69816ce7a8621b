using System;

namespace Brarovo.Framework.Common
{
    /// <summary>
    /// Содержит методы по работе с картами лояльности и магнитными картами.
    /// </summary>
    public static class CardUtils
    {
        /// <summary>
        /// Возвращает защищённую версию данных дорожки карты.
        /// </summary>
        /// <param name="track">Данные карты.</param>
        /// <returns>Защищённые данные.</returns>
        public static string MaskCardTrack(string track)
        {
            // слишком короткие не достойны маскирования
            if (string.IsNullOrEmpty(track) || track.Length < 4) return track;

            // количество символов в маске (максимум 8, четное)
            var maskSize = Math.Min(track.Length / 2, 8);
            // Rounding up to even lets the visible characters split equally between both ends; for
            // length 10, 5 becomes 6, leaving 3 at each end.
            maskSize = maskSize % 2 == 0 ? maskSize : maskSize + 1;

            // количество нерассекречиваемых символов сверху и снизу
            var openSize = maskSize / 2;

            // The middle gets track.Length - maskSize stars, so length 10 gives 3 + 4 stars + 3,
            // and length 40 gives 4 + 32 stars + 4.
            return track.Substring(0, openSize) + new string('*', track.Length - maskSize) +
                   track.Substring(track.Length - openSize);
        }
    }
}
