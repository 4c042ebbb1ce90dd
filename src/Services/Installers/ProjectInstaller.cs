namespace Elbevo.Services.Installers
{
    using Elbevo.Boot;
    using Elbevo.Services.Implementations;
    using Elbevo.Services.Interfaces;
    using Reflex.Core;
    using Reflex.Enums;
    using UnityEngine;

    /// <summary>
    /// Registrierungen fuer den Projekt-Container (Root-Scope): die Dienste, die Boot,
    /// MainMenu und GameScene gemeinsam nutzen und die Szenenwechsel ueberleben.
    /// </summary>
    public class ProjectInstaller : MonoBehaviour, IInstaller
    {
        public void InstallBindings(ContainerBuilder containerBuilder)
        {
            containerBuilder.RegisterFactory<IInputHandler>(_ => new InputHandler(), Lifetime.Singleton, Resolution.Lazy);
            containerBuilder.RegisterFactory<IAudioManager>(_ => new AudioManager(), Lifetime.Singleton, Resolution.Lazy);
        }
    }
}
