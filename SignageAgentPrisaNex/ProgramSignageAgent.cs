/*
 * Chooses how the agent runs: in an interactive session it starts the timer directly and stops
 * when Enter is pressed; otherwise it hands an AgentService to the Windows service host.
 */
using System;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text.Json;
using System.Windows.Forms;
using NAudio.CoreAudioApi;

namespace SignageAgentPrisaNex
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (Environment.UserInteractive)
            {
                var agent = new AgentService();
                agent.StartInteractive();
                Console.WriteLine("Enterで終了");
                Console.ReadLine();
                agent.StopInteractive();
            }
            else
            {
                ServiceBase.Run(new AgentService());
            }
        }
    }
}
