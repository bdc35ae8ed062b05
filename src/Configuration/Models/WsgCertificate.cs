/*
 * A certificate's raw bytes and optional password, stored per hostname.
 */
namespace JALTENIA.WebServiceGateway.Configuration.Models;

public class WsgCertificate
{
    public int Id { get; set; }
    public string Hostname { get; set; } = "";
    public string? Password { get; set; }
    public byte[] Data { get; set; } = [];
}
