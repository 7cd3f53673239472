// Stands in for the Zeroconf package, which no registry here serves: only what src/Program.cs
// calls. It asks over multicast DNS for real; Makaretu.Dns reads and writes the messages.
using Makaretu.Dns;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Zeroconf
{
	/// <summary>
	/// Services maps each service name straight to its port here, whereas in the Zeroconf package
	/// it maps to an IService object that holds the port along with other data.
	/// </summary>
	public static class ZeroconfSettings
	{
		public static List<int> LocalPorts { get; set; } = new List<int> { 5353 };
		public static bool RequestAllServicesAndFilterResults { get; set; }
	}

	public interface IZeroconfHost
	{
		string IPAddress { get; }
		IDictionary<string, int> Services { get; }
	}

	class ZeroconfHost : IZeroconfHost
	{
		public string IPAddress { get; set; }
		public IDictionary<string, int> Services { get; } = new Dictionary<string, int>();
	}

	public static class ZeroconfResolver
	{
		public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync( IEnumerable<string> protocols, TimeSpan scanTime = default, int retries = 2, int retryDelayMilliseconds = 2000 )
		{
			var group = new IPEndPoint( IPAddress.Parse( "224.0.0.251" ), 5353 );
			var hosts = new Dictionary<string, ZeroconfHost>();
			List<string> names = protocols.ToList();
			var queries = ZeroconfSettings.RequestAllServicesAndFilterResults ? new[] { names } : names.Select( name => new List<string> { name } );

			for( int attempt = 0; attempt <= retries && hosts.Count == 0; attempt++ )
			{
				if( attempt > 0 )
					await Task.Delay( retryDelayMilliseconds );

				using var scan = new CancellationTokenSource( scanTime == default ? TimeSpan.FromSeconds( 2 ) : scanTime );

				// Answers come by unicast to a port other than 5353 (RFC 6762 6.7).
				await Task.WhenAll( ZeroconfSettings.LocalPorts.Select( async port =>
				{
					using var client = new UdpClient();
					client.Client.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true );
					client.Client.Bind( new IPEndPoint( IPAddress.Any, port ) );
					client.JoinMulticastGroup( group.Address );

					foreach( List<string> query in queries )
					{
						var message = new Message();
						message.Questions.AddRange( query.Select( name => new Question { Name = name, Type = DnsType.PTR } ) );
						await client.SendAsync( message.ToByteArray(), group );
					}

					try
					{
						while( true )
						{
							UdpReceiveResult received = await client.ReceiveAsync( scan.Token );
							var message = (Message)new Message().Read( received.Buffer );
							var records = message.Answers.Concat( message.AdditionalRecords );

							foreach( PTRRecord ptr in records.OfType<PTRRecord>() )
							{
								string service = names.FirstOrDefault( name => ptr.Name == new DomainName( name ) );
								SRVRecord srv = records.OfType<SRVRecord>().FirstOrDefault( record => record.Name == ptr.DomainName );
								string address = received.RemoteEndPoint.Address.ToString();

								if( message.IsResponse && service != null && srv != null )
								{
									lock( hosts )
									{
										hosts.TryAdd( address, new ZeroconfHost { IPAddress = address } );
										hosts[address].Services[service] = srv.Port;
									}
								}
							}
						}
					}
					catch( OperationCanceledException )
					{
					}
				} ) );
			}

			return hosts.Values.ToList();
		}
	}
}
