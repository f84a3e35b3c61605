/*
 * Pairing failure reasons; InvalidRequest, being zero, is the default value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZennoZo.Application.Pairing;

public enum PairingError
{
    InvalidRequest,
    InvalidOrExpiredCode
}
