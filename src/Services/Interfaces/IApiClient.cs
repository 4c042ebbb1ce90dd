/*
 * Async client addressed by path, with a typed Get and several Post overloads that optionally send
 * a body or return a result.
 */
using System.Threading.Tasks;

namespace Elbevo.Services.Interfaces
{
    public interface IApiClient
    {
        Task<T> Get<T>(string path);

        Task<T> Post<Body, T>(string path, Body body);

        Task Post<Body>(string path, Body body);

        Task<T> Post<T>(string path);
    }
}
