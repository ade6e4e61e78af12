/*
 * Fields shared by the reply types: source and operation ids, a result code and a message.
 */
namespace Resto.Front.Api.SBPPlugin
{
    public class Response
    {
        public string sourceId { get; set; }
        public string operationId { get; set; }
        public string code { get; set; }
        public string message { get; set; }
    }
}
