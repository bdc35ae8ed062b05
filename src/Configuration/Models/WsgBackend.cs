/*
 * One backend address; frontends point at its Id through BackendId.
 */
namespace JALTENIA.WebServiceGateway.Configuration.Models;

public class WsgBackend
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
}
