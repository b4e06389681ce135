// Stand-in for the host framework's query condition (LANNOLOR.Services): the provider only passes it through.
namespace LANNOLOR.Services
{
    public class QueryCondition
    {
    }
}
