using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;
using LensControlService.Utilities;
using Microsoft.Azure.Devices.Client;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.LensMessaging
{
    /// <summary>
    /// Called when a message being sent fails; may not be called for all failures.
    /// </summary>
    /// <param name="message">Message that failed, when known</param>
    /// <param name="ex">Exception</param>
    public delegate void SendingMessageFailedHandler(ILensMessage message, Exception ex);

    /// <summary>
    /// Handles the registration and communication with Lens cloud services for a Valnenex Studio device.
    /// </summary>
    public interface ILensMessager
    {
        /// <summary>
        /// Gets the device ID of the registered device.
        /// </summary>
        /// <value>
        /// The device ID is stored in IoTHub and may be the device serial number, or if
        /// the serial number is not available, it may be an encoded version (hashed) of the
        /// serial number to reduce PII transmitted.  Psuedo-random if no serial number available.
        /// </value>
        /// <remarks>
        /// This ID is used consistently to identify the device across all Studio communication.
        /// </remarks>
        string DeviceId { get; }

        /// <summary>
        /// Occurs when the device fails to connect to the Lens service.
        /// </summary>
        /// <remarks>
        /// Event parameters include:
        /// <list type="table">
        ///   <item><description>The reason for the failed registration</description></item>
        ///   <item><description>Service error description</description></item>
        /// </list>
        /// </remarks>
        event Action<string, ErrorCode> FailedToConnect;

        /// <summary>
        /// Occurs when the connection to IoT Hub changes.
        /// </summary>
        event Action<ConnectionStatus> IotConnectionStateChange;

        /// <summary>
        /// Gets a value indicating whether the device is successfully registered with the Lens service.
        /// </summary>
        /// <value>
        /// True if the device has completed both, the "hello world" exchange with the cloud service,
        /// and the IoTHub device registration process.
        /// </value>
        bool IsLensRegistered { get; }

        /// <summary>
        /// Registers the device with the Lens service using loginless authentication.
        /// </summary>
        /// <param name="tenantToken">Identifies the account and is used for all communication.</param>
        /// <param name="systemInformation">The systemInformation received from ValnenexUsb or CamAssist.</param>
        /// <param name="cancellationToken">A token that can be used to request cancellation of the registration process.</param>
        /// <returns>The device ID of the registered device.</returns>
        /// <remarks>
        /// The tenantToken is the device name; it is also the tenantToken used for MQTT communication.
        /// This method performs:
        /// <para>1. Lens broker "Hello World" exchange and shared key receipt</para>
        /// <para>2. IoT Hub registration</para>
        /// <para>3. Final Lens registration and subscriptions</para>
        /// </remarks>
        Task<string> RegisterLoginlessWithLensAsync(string tenantToken, SystemInformationData systemInformation, CancellationToken cancellationToken);

        /// <summary>
        /// Registers the device with the Lens service using JWT authentication.
        /// </summary>
        /// <param name="userJWT">User's JSON Web Token for authentication.</param>
        /// <param name="systemInformation">The systemInformation received from ValnenexUsb or CamAssist.</param>
        /// <param name="cancellationToken">A token that can be used to request cancellation of the registration process.</param>
        /// <returns>The device ID of the registered device.</returns>
        /// <remarks>
        /// The tenantToken is the device name; it is also the tenantToken used for MQTT communication.
        /// This method performs:
        /// <para>1. Lens broker "Hello World" exchange and shared key receipt</para>
        /// <para>2. IoT Hub registration</para>
        /// <para>3. Final Lens registration and subscriptions</para>
        /// </remarks>
        Task<string> RegisterEndUserWithLensAsync(string userJWT, SystemInformationData systemInformation, CancellationToken cancellationToken);

        /// <summary>
        /// Registers the device as a room workspace using loginless authentication.
        /// </summary>
        /// <param name="tenantToken">Identifies the account and is used for all communication.</param>
        /// <param name="displayName">The room's display name.</param>
        /// <param name="roomType">The type of room.</param>
        /// <param name="systemInformation">The systemInformation received from ValnenexUsb or CamAssist.</param>
        /// <param name="cancellationToken">A token that can be used to request cancellation of the registration process.</param>
        /// <returns>The device ID of the registered room.</returns>
        /// <remarks>
        /// The tenantToken is the device name; it is also the tenantToken used for MQTT communication.
        /// This method performs:
        /// <para>1. Lens broker "Hello World" exchange and shared key receipt</para>
        /// <para>2. IoT Hub registration</para>
        /// <para>3. Final Lens registration and subscriptions</para>
        /// </remarks>
        Task<string> RegisterRoomLoginlessWithLensAsync(string tenantToken, string displayName, string roomType, SystemInformationData systemInformation, CancellationToken cancellationToken);

        /// <summary>
        /// Registers the device as a room workspace using JWT authentication.
        /// </summary>
        /// <param name="systemInformation">The systemInformation received from ValnenexUsb or CamAssist.</param>
        /// <param name="cancellationToken">A token that can be used to request cancellation of the registration process.</param>
        /// <returns>The device ID of the registered room.</returns>
        /// <remarks>
        /// This method performs:
        /// <para>1. Lens broker "Hello World" exchange and shared key receipt</para>
        /// <para>2. IoT Hub registration</para>
        /// <para>3. Final Lens registration and subscriptions</para>
        /// </remarks>
        Task<string> RegisterRoomWithLensAsync(SystemInformationData systemInformation, CancellationToken cancellationToken);

        /// <summary>
        /// Attempts to connect to IoT Hub.
        /// </summary>
        /// <param name="cancellationToken">A token that can be used to request cancellation of the connection process.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        Task ConnectIoTAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Disconnects from IoT Hub, optionally resetting registration state with Lens.
        /// </summary>
        /// <param name="resetRegistrationWithLens">If true, also resets registration state with the Lens service, cleaning data used during registration frow the portal. Not used if disconnecting due to invalid or expired tenant token.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        Task DisconnectIoTAsync(bool resetRegistrationWithLens);

    }
}
