/*
 * Callback signatures that let static operation helpers create commands, wait on them and report
 * progress or termination.
 */
namespace Melvitia.CommService.Logic.OperationThreads;

public delegate Command CreateStartCommCmdDelegate();
public delegate Command CreateTightlyCoupledHandlerOnlyCmdDelegate();
public delegate bool WaitUntilCmdDoneWithSetErrorToOperationDelegate(Command cmd, bool setToDone);
public delegate bool GetTerminatedDelegate();
public delegate bool RefreshSetupActKeepingDelegate();
public delegate bool SetOpProgressRatioDelegate(double ratio);
