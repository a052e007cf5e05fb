/*
 * Response shape of a request: keeps its fields and adds a text or stream result with success and
 * stream flags.
 */
using System.IO;
using System.Runtime.Remoting.Messaging;

namespace WebServicesCommon {
    public interface IResponse : CoreWebServices.IRequest {
        string StringResult { get; set; }
        Stream StreamResult { get; set; }
        bool Success { get; set; }
        bool IsStream { get; set; }
    }
}
