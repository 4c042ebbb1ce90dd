namespace Elbevo.Services.Installers
{
    using Elbevo.Core.Networking;
    using Elbevo.Game;
    using Elbevo.Services.Interfaces;
    using Reflex.Core;
    using Reflex.Enums;
    using Unity.Cinemachine;
    using UnityEngine;
    using UnityEngine.Rendering;
    using UnityEngine.Rendering.Universal;

    /// <summary>
    /// Registrierungen fuer die GameScene.
    /// 
    /// Registriert den <see cref="NetworkManager"/> mit LiteNet-Transport als
    /// Singleton, das sofort erzeugt wird.
    /// </summary>
    public class GameSceneInstaller : MonoBehaviour, IInstaller
    {
        public void InstallBindings(ContainerBuilder containerBuilder)
        {
            // Eager resolution builds the NetworkManager while the container is built, not on
            // first request. Singleton means everything resolved from this container shares that
            // one instance.
            containerBuilder.RegisterFactory(_ => new NetworkManager(new LiteNetTransport()), Lifetime.Singleton, Resolution.Eager);
        }
    }
}
