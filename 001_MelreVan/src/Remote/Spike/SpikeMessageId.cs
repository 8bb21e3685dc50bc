/*
 * Gives the one-byte type codes of hub messages; each response code is its request's code plus
 * one, as with 12 and 13, with notifications and tunnel messages alongside.
 */
namespace MelreVan.Remote.Spike;

public enum SpikeMessageId : byte
{
    InfoRequest = 0,
    InfoResponse = 1,
    StartFileUploadRequest = 12,
    StartFileUploadResponse = 13,
    TransferChunkRequest = 16,
    TransferChunkResponse = 17,
    ProgramFlowRequest = 30,
    ProgramFlowResponse = 31,
    ProgramFlowNotification = 32,
    ConsoleNotification = 33,
    DeviceNotificationRequest = 40,
    DeviceNotificationResponse = 41,
    TunnelMessage = 50,
    DeviceNotification = 60,
    ClearSlotRequest = 70,
    ClearSlotResponse = 71
}
