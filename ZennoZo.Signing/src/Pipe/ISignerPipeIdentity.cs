using System.IO.Pipes;

namespace ZennoZo.Signing.Pipe;

// Определение учётной записи сервера на другом конце канала.
public interface ISignerPipeIdentity
{
    /// <summary>
    /// Returns the server account SID, or reports why it could not be read through problem.
    /// </summary>
    string ServerSid(NamedPipeClientStream pipe, string pipeName, out string? problem);
}
