using System;

namespace QualeLix
{
    //exports of EvberaIPC.dll, the IPC library of Alsalor

    //sends a UTF-16LE message to Alsalor and writes its answer into IpcAnswer, up to IpcAnswerSize bytes
    public delegate bool EVBERA_SendIpcMessageDelegate(byte[] IpcMessage, UInt32 IpcMessageSize, byte[] IpcAnswer, UInt32 IpcAnswerSize);

    //lets Alsalor bring its window to the foreground
    public delegate void EVBERA_AllowAlsalorSetForegroundWindow();

    //starts Alsalor, returns true if it runs
    public delegate bool EVBERA_StartAlsaLorProcessDelegate();
}
