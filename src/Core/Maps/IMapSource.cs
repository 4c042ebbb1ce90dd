using System.Collections.Generic;

namespace Elbevo.Core.Maps
{
    /// <summary>
    /// Where MapCatalog finds its maps.
    /// </summary>
    public interface IMapSource
    {
        IReadOnlyList<string> Names { get; }
        bool TryLoad(string name, out MapData map);
    }
}
