/*
 * Runs the phone connection sequence on a background thread and reports progress through a
 * ConnectionCallback. Connect starts MainProc, which initializes the device, checks the helper
 * install and asks for confirmation, starts a ProtocolServer, launches the helper app with the
 * server's endpoint parameters, waits for the handshake, and then runs the server's main loop
 * until it returns. An iteration counter acts as a generation token: Connect and disconnect
 * increment it, and MainProc reports status or results only while the value it captured is still
 * current, so a superseded attempt stops reporting.
 */
using System;

namespace WindowsSms
{
    class ConnectionMgr
    {
        /// <summary>
        /// When set, MainProc skips device initialization, the install check and the app launch, so
        /// only the local protocol server is exercised.
        /// </summary>
        public static bool DEBUG;
        private volatile Device d;
        private ConnectionCallback cc;
        private volatile int currentIteration;
        private volatile ProtocolServer p;

       
        public ConnectionMgr(ConnectionCallback cc)
        {
           

            this.cc = cc;
      
            d = new Device();
            currentIteration = 0;
            p = null;

        }

        public void Stop()          
        {
            d.Stop();
        }

        public void Connect()   //From ClientForm
        {
            System.Threading.Thread t = new System.Threading.Thread(new System.Threading.ThreadStart(MainProc));
            // Incremented before Start, so the new thread's MainProc captures the new value and
            // any older attempt stops counting as current.
            currentIteration++;
            t.Start();
        }

        public void disconnect()    //From checks (thread)
        {
            // Incrementing first invalidates the running attempt, so its later Status, Fail and
            // Disconnected calls are suppressed.
            currentIteration++;
            if (p != null)
            {
                p.Stop();
                p = null;
            }
        }

        public void MainProc()      
        {
            int myIteration = GetIteration();   //is current iteration
            Status(myIteration, "Connecting to mobile phone...\nPlease dock your device, or attach it via USB.");

            if (!DEBUG && !d.InitializeCe())
            {
                Fail(myIteration, "Can't connect to mobile device.");
                return;
            }

            Status(myIteration, "Checking if helper program is installed");

            bool hasInstalled = DEBUG || d.HasInstalled();
            if (!hasInstalled && IsCurrent(myIteration))     
            {
                Status(myIteration, "Installing helper program");
                if (!cc.ConnectionConfirmInstallation())     
                {
                    Fail(myIteration, "");
                    return;
                }
            }

            // If hasInstalled is false at this point, the confirmation was accepted, and
            // HasInstalled is queried again before the app is started.
            if (IsCurrent(myIteration))
            {
                //true:Connector is installed  false: conector not installed
                if (hasInstalled || d.HasInstalled())
                {
                    Status(myIteration, "Starting helper program");


                    // The server is started before its parameters are read and passed to StartApp.
                    p = new ProtocolServer();
                    p.Start();
                    EndpointParameters parms = p.GetParameters();


                    if (DEBUG || d.StartApp(parms))        //Starts connectors in phone
                    {
                        Status(myIteration, "Waiting for connection");

                        if (IsCurrent(myIteration) && p.WaitForHandshake())//attepmts to connect to device
                        {
                            

                            if (IsCurrent(myIteration))
                            {
                                cc.ConnectionComplete();                //connection callback from main form
                            }

                            if (IsCurrent(myIteration))
                            {
                                p.MainLoop();                           //if connected waits for message to be received
                            }
                            else
                            {
                                p.Stop();
                            }

                            if (IsCurrent(myIteration))
                            {
                                cc.Disconnected();
                            }
                            // Cleanup runs whether or not this attempt is still current:
                            // disconnect stops and clears the server, and Stop stops the device.
                            disconnect();           //finished with stopping
                            Stop();                 //closes connection
                            return;
                        }
                        else
                        {
                            Fail(myIteration, "Did not receive a connection from helper app.");
                            return;
                        }
                    }
                    else
                    {
                        Fail(myIteration, "Could not start helper app.");
                        return;
                    }

                }
            }
            
            // Reached when the attempt was superseded or the second install check returned false;
            // Fail stays silent in the first case.
            Fail(myIteration, "Helper app was installed, then not installed.");
            return;
        }

        public Device GetDevice()
        {
            return d;
        }

        private void Status(int iter, string msg)
        {
            if (IsCurrent(iter))
            {
                cc.Status(msg);
            }
        }

        private void Fail(int iter, String message)
        {
            if (IsCurrent(iter))
            {
                cc.ConnectionComplete(message);
            }
        }

        /// <summary>
        /// The counter is volatile, so a value incremented by another thread is seen here.
        /// </summary>
        private bool IsCurrent(int iter)
        {
            return (iter == currentIteration);
        }

        private int GetIteration()
        {
            return currentIteration;
        }

        public ProtocolServer GetPs()
        {
            return p;
        }
    }
}
