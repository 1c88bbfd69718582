// Stand-in for the Revit host's API (RevitAPI.dll): only what the add-in calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExternalService;

/// <summary>Identifies an external service by its Guid.</summary>
public class ExternalServiceId : IEquatable<ExternalServiceId>
{
    public ExternalServiceId(Guid guid) { Guid = guid; }

    public Guid Guid { get; }

    public bool Equals(ExternalServiceId other) => other is not null && other.Guid == Guid;
    public override bool Equals(object obj) => obj is ExternalServiceId other && Equals(other);
    public override int GetHashCode() => Guid.GetHashCode();
}

/// <summary>The host's own services.</summary>
public static class ExternalServices
{
    public static class BuiltInExternalServices
    {
        public static ExternalServiceId DirectContext3DService { get; } = new ExternalServiceId(new Guid("0c7a1d5f-3a6c-4c1e-8f3b-2b8e6d9a7c41"));
    }
}

/// <summary>A server an external service can call.</summary>
public interface IExternalServer
{
    Guid GetServerId();
    ExternalServiceId GetServiceId();
    string GetName();
    string GetVendorId();
    string GetDescription();
}

/// <summary>A service: the servers added to it.</summary>
public class ExternalService
{
    protected readonly Dictionary<Guid, IExternalServer> Servers = new Dictionary<Guid, IExternalServer>();

    internal ExternalService(ExternalServiceId id) { ServiceId = id; }

    public ExternalServiceId ServiceId { get; }

    public void AddServer(IExternalServer server)
    {
        if (Servers.ContainsKey(server.GetServerId())) throw new Autodesk.Revit.Exceptions.ArgumentException("The server is already registered.");
        Servers[server.GetServerId()] = server;
    }

    public bool IsRegisteredServerId(Guid serverId) => Servers.ContainsKey(serverId);
}

/// <summary>A service that calls every active server.</summary>
public class MultiServerService : ExternalService
{
    private readonly List<Guid> _active = new List<Guid>();

    internal MultiServerService(ExternalServiceId id) : base(id) { }

    public IList<Guid> GetActiveServerIds() => new List<Guid>(_active);

    public void SetActiveServers(IList<Guid> serverIds)
    {
        if (serverIds.Any(id => !Servers.ContainsKey(id))) throw new Autodesk.Revit.Exceptions.ArgumentException("A server is not registered.");
        _active.Clear();
        _active.AddRange(serverIds.Distinct());
    }
}

/// <summary>The services of the session.</summary>
public static class ExternalServiceRegistry
{
    private static readonly Dictionary<Guid, ExternalService> Services = new Dictionary<Guid, ExternalService>
    {
        [ExternalServices.BuiltInExternalServices.DirectContext3DService.Guid] = new MultiServerService(ExternalServices.BuiltInExternalServices.DirectContext3DService),
    };

    public static ExternalService GetService(ExternalServiceId serviceId) =>
        Services.TryGetValue(serviceId.Guid, out var service) ? service : null;
}
