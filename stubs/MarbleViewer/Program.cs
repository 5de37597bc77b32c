// Stand-in for the marble viewer (a WPF program that is not in this project): hosts IMarbleAdapter over
// BasicHttpBinding at the address in App.config and prints one line per marble it receives.
using System;
using System.Reactive.Contrib.Profile.Contracts;
using System.ServiceModel;

namespace MarbleViewer
{
    public class MarbleViewerService : IMarbleAdapter
    {
        public void Send(MarbleBase item)
        {
            Console.WriteLine("{0} | {1} | {2} | keywords: {3} | color: {4} | offset: {5} | sequence: {6}",
                item.Name, item.Kind, item.Value, string.Join(", ", item.Keywords ?? new string[0]),
                item.Color, item.Offset, item.Sequesnce);
        }
    }

    internal class Program
    {
        private static void Main(string[] args)
        {
            using (var host = new ServiceHost(typeof(MarbleViewerService)))
            {
                host.Open();
                foreach (var endpoint in host.Description.Endpoints)
                {
                    Console.WriteLine("Marble viewer listening on {0}; Enter ends it", endpoint.Address);
                }
                Console.ReadLine();
            }
        }
    }
}
