/*
 * Builds the root container for services that live across scenes. Every service is a lazily
 * created singleton, built on first resolve. The backend URL and Discord application ID come from
 * one ServiceSettings load. The API chain resolves in this order: the platform auth client, then
 * the ApiClient built on it, then one GameApiClient shared by four interfaces.
 */
namespace Elbevo.Services.Installers
{
    using Elbevo.Boot;
    using Elbevo.Services.Implementations;
    using Elbevo.Services.Implementations.Steam;
    using Elbevo.Services.Interfaces;
    using Reflex.Core;
    using Reflex.Enums;
    using UnityEngine;

    /// <summary>
    /// Registrierungen fuer den Projekt-Container (Root-Scope): die Dienste, die Boot,
    /// MainMenu und GameScene gemeinsam nutzen und die Szenenwechsel ueberleben.
    ///
    /// Alle werden erst bei der ersten Anfrage erzeugt (Lazy): Dienste, die im Konstruktor
    /// SteamManager.Initialized lesen, entstehen so erst nach dem Start des SteamManagers.
    /// </summary>
    public class ProjectInstaller : MonoBehaviour, IInstaller
    {
        public void InstallBindings(ContainerBuilder containerBuilder)
        {
            // Loaded once while bindings are installed. The factory lambdas capture this instance
            // and read it only when they first run.
            var settings = ServiceSettings.Load();

            // These services take no constructor arguments and are created with new.
            containerBuilder.RegisterFactory<IInputHandler>(_ => new InputHandler(), Lifetime.Singleton, Resolution.Lazy);
            containerBuilder.RegisterFactory<IAudioManager>(_ => new AudioManager(), Lifetime.Singleton, Resolution.Lazy);
            containerBuilder.RegisterFactory<IConfirmationBox>(_ => new ConfirmationBox(), Lifetime.Singleton, Resolution.Lazy);
            containerBuilder.RegisterFactory<IProgressIndicator>(_ => new ProgressIndicatorService(), Lifetime.Singleton, Resolution.Lazy);
            containerBuilder.RegisterFactory<ISkinProvider>(_ => new ResourcesSkinProvider(), Lifetime.Singleton, Resolution.Lazy);

            // Ein Game-API-Client bedient alle vier Schnittstellen.
            containerBuilder.RegisterFactory<IPlatformApiClient>(_ => new PlatformAuthClient(settings.BackendUrl), Lifetime.Singleton, Resolution.Lazy);
            // The ApiClient gets the same IPlatformApiClient singleton that GameApiClient is
            // given, so both use one sign-in and its token.
            containerBuilder.RegisterFactory<IApiClient>(c => new ApiClient(settings.BackendUrl, c.Resolve<IPlatformApiClient>()), Lifetime.Singleton, Resolution.Lazy);
            // Registered under its concrete type so the interface registrations below can resolve
            // that single instance. Construct fills its constructor from the container.
            containerBuilder.RegisterFactory(c => c.Construct<GameApiClient>(), Lifetime.Singleton, Resolution.Lazy);
            // Each interface factory returns that concrete singleton, so events subscribed through
            // one interface and IsInitialized are shared across all four.
            containerBuilder.RegisterFactory<IGameApiClient>(c => c.Resolve<GameApiClient>(), Lifetime.Singleton, Resolution.Lazy);
            containerBuilder.RegisterFactory<IShopApiClient>(c => c.Resolve<GameApiClient>(), Lifetime.Singleton, Resolution.Lazy);
            containerBuilder.RegisterFactory<IMatchApiClient>(c => c.Resolve<GameApiClient>(), Lifetime.Singleton, Resolution.Lazy);
            containerBuilder.RegisterFactory<ICurrencyPurchaseApiClient>(c => c.Resolve<GameApiClient>(), Lifetime.Singleton, Resolution.Lazy);

            // The Steam purchase flow gets its constructor dependencies from the container, as
            // does MatchFlowService below.
            containerBuilder.RegisterFactory<ICurrencyPurchaseFlow>(c => c.Construct<SteamCurrencyPurchaseFlow>(), Lifetime.Singleton, Resolution.Lazy);
            containerBuilder.RegisterFactory<IConnectionInfoProvider>(_ => new ConnectionInfoProvider(), Lifetime.Singleton, Resolution.Lazy);
            // Because of lazy resolution, the Discord client first tries to connect only when
            // something asks for IDiscordService.
            containerBuilder.RegisterFactory<IDiscordService>(_ => new DiscordService(settings.DiscordApplicationId), Lifetime.Singleton, Resolution.Lazy);
            containerBuilder.RegisterFactory<ILobbyService>(_ => new SteamLobbyService(), Lifetime.Singleton, Resolution.Lazy);
            containerBuilder.RegisterFactory<IMatchFlow>(c => c.Construct<MatchFlowService>(), Lifetime.Singleton, Resolution.Lazy);
        }
    }
}
