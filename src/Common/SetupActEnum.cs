/*
 * Modes a device can report about its setup state.
 */
namespace Melvitia.CommService.Logic.OperationThreads.OndraProtocolDevicesCommon;

/// <summary>
/// Input_mode shares the value 1 with PCSetupActive, so both names compare equal.
/// </summary>
public enum SetupActEnum { Unspecified, PCSetupActive, Flashing, Input_mode = PCSetupActive }
