/*
 * Holds the plugin's fixed strings and limits in nested static classes: bank response codes, a
 * table that maps bank error codes to readable Russian messages, the plugin's own error texts,
 * bank status names and a retry cap. Every member is a compile-time constant except the message
 * table, which is built once when the nested class is first used.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.SBPPlugin
{
    internal static class Consts
    {
        /// <summary>
        /// Response codes are kept as strings, so a comparison must match the text exactly: "0" and
        /// " 0" are different values.
        /// </summary>
        public static class BankResponseCodes
        {
            public const string SUCCESS = "0";
            public const string IN_PROGRESS = "1";
            public const string CASH_LINK_ALREADY_BOUND = "-91";

            /// <summary>
            /// Each error code appears twice, once as "-1" and once as "- 1" with a space after the
            /// minus, and both spellings map to the same message, so a lookup succeeds for either
            /// form. The collection initializer calls Add, so adding a key that is already in the
            /// table throws when the class is first initialized. A code that is not listed, such as
            /// "-3", is simply absent, and reading it through the indexer throws
            /// KeyNotFoundException.
            /// </summary>
            public static readonly Dictionary<string, string> MESSAGES = new Dictionary<string, string>
                {
                    {"-1", "Некорректные параметры запроса" },
                    {"-2", "Внутренняя ошибка системы" },
                    {"-5", "Нарушена уникальность sourceId, сформируйте новый запрос" },
                    {"-9", "На расчетном счете присутствуют ограничения, совершение операций невозможно, обратитесь в Банк" },
                    {"-10", "Юридическое лицо или расчетный счет не зарегистрированы в СБП" },
                    {"-11", "ТСП не зарегистрировано в СБП" },
                    {"-45", "Деактивация не выполнена. Проверьте параметры, повторите запрос" },
                    {"-58", "Значение qrcId не найдено" },
                    {"-53", "Неверный формат redirectUrl" },
                    {"-86", "Невозможно выполнить операцию, ошибка вызова СБП. Повторите запрос позжe" },
                    {"- 1", "Некорректные параметры запроса" },
                    {"- 2", "Внутренняя ошибка системы"   },
                    {"- 5", "Нарушена уникальность sourceId, сформируйте новый запрос" },
                    {"- 9", "На расчетном счете присутствуют ограничения, совершение операций невозможно, обратитесь в Банк" },
                    {"- 10", "Юридическое лицо или расчетный счет не зарегистрированы в СБП" },
                    {"- 11", "ТСП не зарегистрировано в СБП" },
                    {"- 45", "Деактивация не выполнена. Проверьте параметры, повторите запрос" },
                    {"- 58", "Значение qrcId не найдено" },
                    {"- 53", "Неверный формат redirectUrl" },
                    {"- 86", "Невозможно выполнить операцию, ошибка вызова СБП. Повторите запрос позжe" },
                };
        }

        /// <summary>
        /// Fixed Russian error texts kept apart from the bank's table; they are plain constants and
        /// are not keyed by any code.
        /// </summary>
        public static class InternalErrors
        {
            public const string BANK_NO_RESPONSE = "Нет связи с банком";
            public const string BANK_COMMUNICATION_ERROR = "Ошибка связи с банком";
            public const string BANK_ERROR = "Ошибка от банка";
            public const string UNKNOWN_RESPONSE_TYPE = "Неизвестный тип ответа";
            public const string INTERNAL_ERROR = "Внутренняя ошибка";
            public const string ORDER_NOT_FOUND = "Заказ не найден";
            public const string ORDER_IS_ALREADY_PAID = "Заказ уже оплачен";
            public const string ORDER_SUM_IS_0 = "Сумма заказа равна нулю";
            public const string PAYMENT_NOT_ACCEPTED = "Оплата не прошла";
            public const string CASH_LINK_NOT_FOUND = "Кассовая ссылка не найдена";
            public const string PAYMENT_TYPE_NOT_FOUND = "Тип оплаты не найден";
            public const string PAYMENT_EDIT_ERROR = "Ошибка редактирования типа оплаты";
            public const string DATA_IS_NOT_DEFINED = "Данные для заказа не найдены";
        }

        /// <summary>
        /// Status names are stored in upper case, and C# string equality is case-sensitive by
        /// default, so a status spelled in different case will not match these.
        /// </summary>
        public static class BankStatuses
        {
            public const string ACCEPTED = "ACCEPTED";
            public const string RJCT = "RJCT";
            public const string STORNED = "STORNED";
            public const string DECLINED = "DECLINED";
        }

        public static class Operation
        {
            /// <summary>
            /// Upper bound on get-state request attempts, given as a plain count rather than a
            /// time.
            /// </summary>
            public const int MAX_RETRY_GET_STATE_REQUEST = 10;
        }
    }
}
