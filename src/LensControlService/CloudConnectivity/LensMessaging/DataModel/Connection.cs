/*
 * Describes one connection as an init-only record: its endpoints, protocol, timestamps, user
 * details, optional stats and a Via list of strings. A copy constructor duplicates the list so
 * that the copy does not share it.
 */
using System;
using System.Collections.Generic;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel
{
    public record Connection
    {
        public bool Connected { get; init; } = false;
        public string? Created { get; init; }
        public string? From { get; init; }
        public string? To { get; init; }
        public string? Protocol { get; init; }
        public string? Updated { get; init; }
        public string? TargetEntityType { get; init; }
        public DeviceConnectionStats? Stats { get; init; }
        public List<string>? Via { get; init; }
        public string? Mail { get; init; }
        public string? FullName { get; init; }
        public string? UserName { get; init; }
        public string? Type { get; init; }

        /// <summary>
        /// Copies scalar fields directly. Stats is a record reference and is assigned as is. Via
        /// gets a fresh list.
        /// </summary>
        public Connection(Connection other)
        {
            Connected = other.Connected;
            Created = other.Created;
            From = other.From;
            To = other.To;
            Protocol = other.Protocol;
            Updated = other.Updated;
            TargetEntityType = other.TargetEntityType;
            Mail = other.Mail;
            FullName = other.FullName;
            UserName = other.UserName;
            Type = other.Type;
            if (other.Stats is not null)
            {
                Stats = other.Stats;
            }
            // When the source has no Via list, the copy's Via stays null instead of becoming an
            // empty list.
            if (other.Via != null)
            {
                Via = new List<string>(other.Via);
            }
        }

        /// <summary>
        /// Declaring the copy constructor removes the implicit parameterless one, so this one is
        /// needed for object initializers. Here Connected is false and all other fields are null.
        /// </summary>
        public Connection()
        {
        }
    }

}
