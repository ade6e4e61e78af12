using System;

namespace Resto.Front.Api.SBPPlugin.Extensions
{
    /// <summary>
    /// Расширения для Guid
    /// </summary>
    public static class GuidExtensions
    {
        /// <summary>
        /// Представление Guid в укороченном виде
        /// </summary>
        /// <param name="orderId">сам Guid</param>
        /// <param name="showCharsCount">сколько символов с начала и с конца Guid показывать. Если = 0, то покажет весь Guid</param>
        /// <returns></returns>
        public static string ToTrimString(this Guid orderId, int showCharsCount = 4)
        {
            var guidStr = orderId.ToString();
            if (showCharsCount >= guidStr.Length / 2 || showCharsCount <= 0)
                return guidStr;

            return guidStr.Substring(0, showCharsCount) + ".." + guidStr.Substring(guidStr.Length - showCharsCount, showCharsCount);
        }
    }
}
