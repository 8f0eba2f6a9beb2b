/*
 * Sends one message's enum name as UTF-8 text over the local named pipe "hostbridge" and remembers
 * whether the app was told to be destroyed. Each call opens, writes and closes its own connection;
 * failures are only logged.
 */
using NORSAVEX.Model;
using System;
using System.IO.Pipes;
using System.Text;

namespace NORSAVEX.Utility
{
    public class HostBridgeAgent
    {
        /// <summary>
        /// True only after a DestoryApp message has been written; a failed send leaves the previous
        /// value unchanged.
        /// </summary>
        public bool IsNeededRestore { get; private set; }

        public void SendMessage(HostBridgeMessageType message)
        {
            try
            {
                using (var pipeClient = new NamedPipeClientStream(".", "hostbridge", PipeDirection.InOut))
                {
                    pipeClient.Connect(2000);
                    LoggerHost.Current.Logger.Debug("Connected to the  hostbridge Server.");

                    byte[] messageBytes = Encoding.UTF8.GetBytes(message.ToString());
                    pipeClient.Write(messageBytes, 0, messageBytes.Length);
                    LoggerHost.Current.Logger.Debug($"Success to Send message : {message}.");

                    if (message == HostBridgeMessageType.DestoryApp)
                    {
                        IsNeededRestore = true;
                    }
                    else
                    {
                        IsNeededRestore = false;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerHost.Current.Logger.Error($"Fail to SendMessage:{message}", ex);
            }
        }


    }
}
