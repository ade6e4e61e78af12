using System;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.SBPPlugin.Helpers
{
    /// <summary>
    /// Класс дл работы с креденшелзом разработчика
    /// </summary>
    public static class CredentialsHelper
    {
        /// <summary>
        /// Авторизация по юзеру или по пину если юзер не задан
        /// </summary>
        /// <param name="user">юзер</param>
        /// <returns></returns>
        public static ICredentials GetCredentials(IUser user = null)
        {
            return user != null
                ? PluginContext.Operations.AuthenticateByUser(user, Guid.NewGuid())
                : PluginContext.Operations.AuthenticateByPin(SettingsSecretWrapper.Pin);
        }
    }
}
