using System.Collections.Generic;
using System.Threading.Tasks;
using Elbevo.Services.Models.GameApi;
using UnityEngine;

namespace Elbevo.Services.Interfaces
{
    /// <summary>
    /// Preload, cache and look-up for the skin meshes the worn hellmet renders.
    /// </summary>
    public interface ISkinProvider
    {
        /// <summary>Loads the skins' meshes ahead of use.</summary>
        Task PreloadAsync(IEnumerable<string> skinIds);

        /// <summary>
        /// The skin's mesh for the given loadout slot.
        /// </summary>
        Mesh GetMesh(string skinId, LoadoutSlot slot);

        /// <summary>
        /// Frees every cached mesh. Call PreloadAsync again before the next GetMesh.
        /// </summary>
        void ReleaseAll();
    }
}
