/*
 * Enumerations of device kinds and of the protocols used to talk to them.
 */
namespace Melvitia.Types;

public enum DevType { RSLogger, MultiLogger, CommeterType, SgxSensorType, B4 }

public enum ProtocolTypesEnum { RSLogger, Multilogger, CommeterProtocol, SgxSensor, LoraSensor }
