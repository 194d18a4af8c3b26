// Stand-in for the game's API: the server side, which this client-only host never starts.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server
{
    public interface ICoreServerAPI : ICoreAPI
    {
    }
}
