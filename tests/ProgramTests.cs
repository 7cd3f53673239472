/*
 * Advertises two services over multicast DNS and then starts the lleap-zeroconf program from the
 * test output folder. The test checks what the program prints for a default query, a filtered
 * query on two local ports and a query with no matching service. It then checks the output again
 * while another process with the program's name is running.
 */
using Makaretu.Dns;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class ProgramTests
{
	static string Run( string arguments )
	{
		var start = new ProcessStartInfo( Path.Combine( AppContext.BaseDirectory, "lleap-zeroconf" ), arguments ) { RedirectStandardOutput = true };
		using Process process = Process.Start( start );
		return process.StandardOutput.ReadToEnd().Trim();
	}

	[Fact]
	public void PrintsTheHostsThatOfferTheServices()
	{
		using var discovery = new ServiceDiscovery();
		discovery.Advertise( new ServiceProfile( "a", "_simbridge._tcp", 4101 ) );
		discovery.Advertise( new ServiceProfile( "b", "_x._tcp", 4102 ) );

		Assert.Contains( "\"_simbridge._tcp.local.\": 4101", Run( "" ) );
		string queried = Run( "/queryAll /localPort:51300,51301 _x._tcp.local." );
		Assert.Contains( "\"_x._tcp.local.\": 4102", queried );
		Assert.Contains( "\"127.0.0.1\"", queried );
		Assert.DoesNotContain( "_simbridge", queried );
		Assert.Equal( "[]", Run( "_none._tcp.local." ) );

		// While another copy runs:
		string copy = Path.Combine( Path.GetTempPath(), "lleap-zeroconf" );
		// A copy of sleep saved under the program's name keeps a process with that name alive for
		// 15 seconds, and during that time the program is expected to print an empty list.
		File.Copy( "/bin/sleep", copy, true );
		using Process other = Process.Start( copy, "15" );
		Assert.Equal( "[]", Run( "" ) );
		other.Kill();
	}
}
