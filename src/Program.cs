/*
 * Finds Zeroconf hosts offering the requested services and prints them as an indented JSON array.
 * Main first waits up to ten seconds for other running copies of this executable to exit, printing
 * "[]" if any remain. It then applies command-line switches to the shared ZeroconfSettings before
 * EnumerateAllServicesFromAllHosts resolves and filters hosts.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Zeroconf;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace lleap_zeroconf
{
	class Program
	{
		static int GetNumProcesses()
		{
			// Counts processes named after the entry assembly's file, so this instance is included
			// and 1 means it runs alone.
			Process[] processObjects = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location));

			return processObjects.Count();
		}

		private static void Main( string[] args )
		{
			List<string> services = new List<string>();

			ZeroconfSettings.LocalPorts = new List<int> { 51242 };
			ZeroconfSettings.RequestAllServicesAndFilterResults = false;

			DateTime started = DateTime.Now;

			// Polls with no delay until no other instance remains or ten seconds pass.
			while( ( DateTime.Now - started ) < new TimeSpan( 0, 0, 10 ) )
			{
				if( GetNumProcesses() <= 1 )
					break;
			}

			if( GetNumProcesses() > 1 )
			{
				Console.WriteLine( "[]" );
				return;
			}

			foreach( string arg in args )
			{
				// Non-switch arguments are service names; later switches override earlier ones,
				// e.g. "/localPort:5353,5354" replaces the port list with [5353, 5354].
				if( !arg.StartsWith( "/" ) )
					services.Add( arg );
				else if( arg == "/queryEach" )
					ZeroconfSettings.RequestAllServicesAndFilterResults = false;
				else if( arg == "/queryAll" )
					ZeroconfSettings.RequestAllServicesAndFilterResults = true;
				else if( arg.StartsWith( "/localPort:" ) )
				{
					ZeroconfSettings.LocalPorts = new List<int>();

					foreach( string port in arg.Substring( "/localPort:".Length ).Split( ',' ) )
						ZeroconfSettings.LocalPorts.Add( int.Parse( port ) );
				}
			}

			EnumerateAllServicesFromAllHosts( services.ToArray() ).Wait();
		}

		public static async Task EnumerateAllServicesFromAllHosts( string[] services )
		{
			try
			{
				// With no names given, the four built-in service types are queried.
				if( services.Length == 0 )
				{
					services = new[] {
							"_simbridge._tcp.local.",
							"_simmonitor._tcp.local.",
							"_simse._tcp.local.",
							"_simventures._tcp.local."
					};
				}

				var results = await ZeroconfResolver.ResolveAsync( services, default( TimeSpan ), 2, 2000 );

				List<IZeroconfHost> actualResults = new List<IZeroconfHost>();

				foreach( IZeroconfHost result in results )
				{
					bool found = false;

					foreach( string service in services )
					{
						foreach( var svc in result.Services )
						{
							// A host is kept once any of its service keys starts with any
							// requested name.
							if( svc.Key.StartsWith( service ) )
							{
								found = true;
								break;
							}
						}

						if( found )
							break;
					}

					if( found )
						actualResults.Add( result );
				}
				
				Console.OutputEncoding = Encoding.UTF8;
				Console.WriteLine( JsonConvert.SerializeObject( actualResults, Formatting.Indented ) );
			}
			catch( Exception ex )
			{
				// Failures print the exception text instead of JSON.
				Console.WriteLine( ex.ToString() );
			}
		}
	}
}
