/*
 * Runs a local WebSocket server with two endpoints: /video, whose clients are sent raw JPEG frame
 * bytes, and /camera, whose clients send text commands and get JSON replies. Each endpoint's
 * behavior class keeps its open connections in a static set shared by every instance of that type.
 * The broadcast methods lock that same set while sending, so connections opening or closing cannot
 * change it mid-loop. Text from a /camera client is raised through Camera_MessageReceived. Replies
 * from SendError go to every /camera client, not only the one that asked. Services are registered
 * in the constructor, so StartServer only has to begin listening.
 */
using EOSDigital.API;
using EOSDigital.SDK;
using Newtonsoft.Json;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace PRILETRA
{
    class CameraSocketServer
    {
        #region Event

        /// <summary>
        /// Raised with the unchanged text of each /camera message; the receiving CameraControl
        /// session is passed as sender.
        /// </summary>
        public event EventHandler<string> Camera_MessageReceived;
        public event EventHandler<EventArgs> CameraTakePhoto_MessageReceived;
        #endregion

        /// <summary>
        /// Reads false both when the server is not listening and when checking IsListening throws.
        /// </summary>
        public bool IsServerStarted
        {
            get
            {
                return _IsServerStarted();
            }
        }
        /// <summary>
        /// Bound to the loopback address, so only clients on the same machine can connect.
        /// </summary>
        WebSocketServer wssv = new WebSocketServer("ws://127.0.0.1:8080");

        /// <summary>
        /// JPEG bytes of wait.jpeg, sent to video clients when no live frame is available; stays
        /// null when the file is absent. It is static so the nested behaviors and Program can reach
        /// it.
        /// </summary>
        internal static byte[] waitFrame;

        public CameraSocketServer()
        {
            // The relative path is resolved against the process's current working directory.
            if (File.Exists("wait.jpeg"))
            {
                var frame = new Mat("wait.jpeg", ImreadModes.Color);
                waitFrame = frame.ToBytes(".jpg");
            }
            wssv.AddWebSocketService<VideoStreamer>("/video");
            // The factory gives each new /camera session this server instance, so that session's
            // OnMessage can raise this instance's event.
            wssv.AddWebSocketService<CameraControl>("/camera", () => new CameraControl(this));
        }

        /// <summary>
        /// Returns true only when this call started listening; it returns false when the server is
        /// already listening or when Start throws.
        /// </summary>
        public bool StartServer()
        {
            try
            {
                if (wssv.IsListening)
                {
                    return false;
                }
                else
                {
                    wssv.Start();
                    return true;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        #region   #

        bool _IsServerStarted()
        {
            try
            {
                if (wssv.IsListening)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        #endregion



        #region VideoStreamer WSS

        /// <summary>
        /// One instance per /video connection; clients of this endpoint are only sent data, and
        /// incoming messages are not handled.
        /// </summary>
        public class VideoStreamer : WebSocketBehavior
        {
            /// <summary>
            /// Shared by all /video connections and read by VideoStream; adds and removes lock the
            /// set itself.
            /// </summary>
            public static HashSet<VideoStreamer> ActiveSessions = new HashSet<VideoStreamer>();

            protected override void OnOpen()
            {
                base.OnOpen();
                lock (ActiveSessions)
                {
                    ActiveSessions.Add(this);
                    Console.WriteLine("Connection open: " + ID);
                    // Every open video client, not just the one that connected, is sent the wait
                    // frame again.
                    foreach (VideoStreamer session in ActiveSessions)
                    {
                        session.Context.WebSocket.Send(waitFrame);
                    }
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
                base.OnClose(e);
                lock (ActiveSessions)
                {
                    ActiveSessions.Remove(this);
                    Console.WriteLine($"Connection closed: {ID}, Reason: {e.Reason}, Code: {e.Code}");
                }
            }

        }
        #endregion

        #region ErrorChannel WSS

        public class ErrorChannel : WebSocketBehavior
        {
            public static HashSet<ErrorChannel> ActiveSessions = new HashSet<ErrorChannel>();

            protected override void OnOpen()
            {
                base.OnOpen();
                lock (ActiveSessions)
                {
                    ActiveSessions.Add(this);
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
                base.OnClose(e);
                lock (ActiveSessions)
                {
                    ActiveSessions.Remove(this);
                }
            }

        }
        #endregion

        #region CameraControl WSS

        public class CameraControl : WebSocketBehavior
        {
            /// <summary>
            /// Read by SendError to broadcast replies to every command client.
            /// </summary>
            public static HashSet<CameraControl> ActiveSessions = new HashSet<CameraControl>();
            private CameraSocketServer _wss;
            public CameraControl(CameraSocketServer wss)
            {
                _wss = wss;
            }
            protected override void OnOpen()
            {
                base.OnOpen();
                lock (ActiveSessions)
                {
                    ActiveSessions.Add(this);
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
                base.OnClose(e);
                lock (ActiveSessions)
                {
                    ActiveSessions.Remove(this);
                }
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                base.OnMessage(e);
                // With no subscriber attached the message is dropped silently.
                _wss.Camera_MessageReceived?.Invoke(this, e.Data);
            }

        }

        /// <summary>
        /// Sends the same frame bytes to each /video client in turn while holding the set's lock.
        /// </summary>
        public void VideoStream(byte[] frame)
        {
            lock (VideoStreamer.ActiveSessions)
            {
                foreach (VideoStreamer session in VideoStreamer.ActiveSessions)
                {
                    session.Context.WebSocket.Send(frame);
                }
            }
        }

        /// <summary>
        /// Builds the same {action, result, message} shape as ErrorJson.CreateJson and broadcasts
        /// it to every /camera client; it is used for success replies as well as failures. For
        /// example, ("camera", Success, "photo taken") sends
        /// {"action":"camera","result":"Success","message":"photo taken"}.
        /// </summary>
        public void SendError(string actionName, ErrorJson.ResultStatus resultStatus, string errorMsg)
        {
            var resultObj = new
            {
                action = actionName,
                result = resultStatus.ToString(),
                message = errorMsg
            };

            string json = JsonConvert.SerializeObject(resultObj);
            lock (CameraControl.ActiveSessions)
            {
                foreach (CameraControl session in CameraControl.ActiveSessions)
                {
                    session.Context.WebSocket.Send(json);
                }
            }
        }

        #endregion
    }

}
