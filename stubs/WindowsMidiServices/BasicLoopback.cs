// Stand-in for the Windows MIDI Services App SDK's basic loopback types
// (Microsoft.Windows.Devices.Midi2.Endpoints.BasicLoopback). The SDK has no package for .NET
// Framework and needs the Windows 11 MIDI service, so this in-process stand-in is compiled into
// every build instead. It holds only the members WindowsMidiLoopbackEndpoint calls: it keeps the
// endpoints it created by association id, refuses a name that is already taken, and removes an
// endpoint on request. No DAW sees what it creates.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Windows.Devices.Midi2.Endpoints.BasicLoopback
{
    public struct MidiBasicLoopbackEndpointDefinition
    {
        public string Name;
        public string UniqueId;
    }

    public sealed class MidiBasicLoopbackEndpointCreationConfig
    {
        public MidiBasicLoopbackEndpointCreationConfig(Guid associationId, MidiBasicLoopbackEndpointDefinition endpointDefinition)
        {
            AssociationId = associationId;
            EndpointDefinition = endpointDefinition;
        }

        public Guid AssociationId { get; }
        public MidiBasicLoopbackEndpointDefinition EndpointDefinition { get; }
    }

    public struct MidiBasicLoopbackEndpointCreationResult
    {
        public bool Success;
        public string ErrorInformation;
    }

    public sealed class MidiBasicLoopbackEndpointRemovalConfig
    {
        public MidiBasicLoopbackEndpointRemovalConfig(Guid associationId)
        {
            AssociationId = associationId;
        }

        public Guid AssociationId { get; }
    }

    public static class MidiBasicLoopbackEndpointManager
    {
        private static readonly Dictionary<Guid, MidiBasicLoopbackEndpointDefinition> Endpoints = new Dictionary<Guid, MidiBasicLoopbackEndpointDefinition>();

        public static bool IsTransportAvailable => true;

        public static MidiBasicLoopbackEndpointCreationResult CreateTransientLoopbackEndpoint(MidiBasicLoopbackEndpointCreationConfig creationConfig)
        {
            lock (Endpoints)
            {
                string name = creationConfig.EndpointDefinition.Name;
                if (Endpoints.ContainsKey(creationConfig.AssociationId) || Endpoints.Values.Any(e => e.Name == name))
                {
                    return new MidiBasicLoopbackEndpointCreationResult { ErrorInformation = $"A loopback endpoint named \"{name}\" already exists." };
                }
                Endpoints.Add(creationConfig.AssociationId, creationConfig.EndpointDefinition);
                return new MidiBasicLoopbackEndpointCreationResult { Success = true, ErrorInformation = "" };
            }
        }

        public static bool RemoveTransientLoopbackEndpoint(MidiBasicLoopbackEndpointRemovalConfig removalConfig)
        {
            lock (Endpoints)
            {
                return Endpoints.Remove(removalConfig.AssociationId);
            }
        }
    }
}
