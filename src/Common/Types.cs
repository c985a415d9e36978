namespace Melvitia.Types;

public enum DevType { RSLogger, MultiLogger, CommeterType, SgxSensorType, B4, WebSensor2, ULogger, XPort }

public enum ProtocolTypesEnum { WebSensor2, ULogger, XPortFlash, RSLogger, Multilogger, CommeterProtocol, SgxSensor, LoraSensor }
