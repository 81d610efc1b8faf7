/*
 * Runs a single-client TCP server that answers a line-based command protocol. "extract" fills the
 * caller's DataTable from one configured adapter resource and streams the columns and rows back.
 * "load" gathers change lines until "eof", gives each configured resource the lines meant for it,
 * and returns the collected results. "bye" ends the session. Server reads mail and socket
 * settings, binds, accepts one connection and loops over its commands, reusing the DataTable, two
 * hashtables and two Template row counters across commands. TransmitHeader, TransmitRecord and
 * TransmitResult each write one phase of a reply, and every error path closes both sockets before
 * returning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;


namespace CALLABEX
{
	/// <summary>
	/// Has no fields, so all server state lives in the locals of one Server call and is gone once
	/// that call returns.
	/// </summary>
	public class ServerSocket
	{
		/// <summary>
		/// Thrown by TransmitRecord after it has logged the real failure; it carries only a fixed
		/// message, so the catch at the end of the command loop logs that fixed text rather than
		/// the underlying cause.
		/// </summary>
		[Serializable]
		class CustomException : Exception {
			public CustomException(string message) : base (message) {}
		}
		/// <summary>
		/// Serves exactly one accepted connection and returns when that connection ends. The result
		/// is 0 after "bye", after any protocol or adapter error reported to the client, and after
		/// a setup failure once the socket was bound. It is -1 when setup failed before binding. A
		/// failure while reading the mail settings does not return at all, because it exits the
		/// process with -1. dt is filled in place by each extract, so after the call it holds
		/// whatever the last extract put there.
		/// </summary>
		public int Server(String strPropertyFile, DataTable dt) {
			// Length of the most recent raw Receive; only this many bytes of buffer are decoded,
			// so stale bytes from an earlier, longer message never reach the string.
			int bytesRecv;
			int bytesSent;
			// At most one pending connection is queued; since Accept is called only once, a single
			// client is served per call anyway.
			int iBacklog = 1;
			// Starting row handed to each TemplateIdentity extract, advanced by that extract's
			// count. Extracts of 12 and then 5 rows start at 0 and 12, and the next one starts at
			// 17.
			int iRow = 0;
			// Separate running offset for plain Template extracts, so Template and
			// TemplateIdentity numbering advance independently within one connection.
			int iTemplateManualExtract = 0;
			// Always the latest client message; error replies and the loop's catch echo it back,
			// so every receive below overwrites it before it is compared.
			String receivedString = "";
			String validString = "";
			// Shared receive buffer for the raw Receive calls, which each read at most 256 of its
			// 1024 bytes.
			byte[] buffer = new byte[1024];
			byte[] bufferTx = new byte[1024];
			// Action and state tables that the adapters fill through ref; both are cleared before
			// every extract. Their contents are never sent to the client by this class. Keys
			// compare case-insensitively under the current culture.
			Hashtable ht_Action = new Hashtable(StringComparer.CurrentCultureIgnoreCase);
			Hashtable ht_State = new Hashtable(StringComparer.CurrentCultureIgnoreCase);

			// Transaction's static settings are prepared from the property file before any command
			// runs; the load phase later calls Transaction.GetResourceActions to split the
			// received lines per resource.
			Transaction.strActionHistory = "ActionHistory.txt";
			Transaction.Delims(strPropertyFile);
			String strmailRecipients = CALLABEXProperties.PropertyValue(strPropertyFile,"DebugRecipients");
			String strSubject = CALLABEXProperties.PropertyValue(strPropertyFile, "DebugSubject");
			String strInfoSubject = CALLABEXProperties.PropertyValue(strPropertyFile, "InfoSubject");
			String strInfoRecipients = CALLABEXProperties.PropertyValue(strPropertyFile, "InfoRecipients");
			String strManualSubject = CALLABEXProperties.PropertyValue(strPropertyFile, "ManualSubject");
			String strManualRecipients = CALLABEXProperties.PropertyValue(strPropertyFile,"ManualRecipients");
			// Built once per Server call and reused by every load on this connection. It is passed
			// to the Load calls of ActiveDirectory, LDAP, Database, Remote, Unix and WindowsLocal
			// resources, but not to HomeShare or Exchange.
			CALLABEXMessage callabexMessage = new CALLABEXMessage();
			// Any failure while reading these settings is fatal to the process, not just to this
			// call. The catch logs the error, closes the logger and calls Exit(-1). A MailMode of
			// "two", for example, makes int.Parse throw. When MailMode is absent, "2" is passed as
			// its default.
			try {
				callabexMessage.intMailMode = int.Parse(CALLABEXProperties.PropertyValue(strPropertyFile,"MailMode","2"));
				callabexMessage.strMessagePrefix = "Email:";
				callabexMessage.strLogPrefix = "Log:";
				callabexMessage.strMessageTemplate = CALLABEXProperties.PropertyValue(strPropertyFile,"CreateAccountMessageTemplate");
				callabexMessage.strMessageSubject = CALLABEXProperties.PropertyValue(strPropertyFile,"CreateAccountMessageSubject");
				// The SMTP server, account, SSL flag and port are kept as strings; "25" and "true"
				// are the defaults passed for port and SSL.
				callabexMessage.strSMTPserver = CALLABEXProperties.PropertyValue(strPropertyFile,"SMTPserver","");
				callabexMessage.strSMTPaccount = CALLABEXProperties.PropertyValue(strPropertyFile,"SMTPaccount","");
				// The stored SMTPpasswd value is passed through CALLABEXProperties.GetPasswd, and
				// only that call's result is kept on the message object.
				callabexMessage.strSMTPpasswd = CALLABEXProperties.GetPasswd(CALLABEXProperties.PropertyValue(strPropertyFile,"SMTPpasswd",""));
				callabexMessage.strSMTPssl = CALLABEXProperties.PropertyValue(strPropertyFile,"SMTPssl","true");
				callabexMessage.strSMTPport = CALLABEXProperties.PropertyValue(strPropertyFile,"SMTPport","25");
				callabexMessage.strDefaultRecipients = CALLABEXProperties.PropertyValue(strPropertyFile,"DefaultRecipients");
				callabexMessage.strFromAddress = CALLABEXProperties.PropertyValue(strPropertyFile,"FromAddress");
			}
			catch ( Exception ex ) {
				// The message goes out at level 1 and the stack trace at level 2, so a lower
				// configured level can keep the trace out of the log.
				Logger.log(1, "Error: " + ex.Message);
				Logger.log(2, ex.StackTrace);
				// The logger is closed here because Exit does not return, and no later code would
				// close it.
				Logger.close();
				System.Environment.Exit(-1);
			}

			// IPv4 stream socket used only to listen; every return path below closes it, including
			// the outer catch.
			Socket serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			try {
				// Resolves the local machine so a concrete address can be chosen;
				// Adapters.GetHostAddress picks one entry from the host's address list.
				String hostName = Dns.GetHostName();
				IPHostEntry ipHostEntry = Dns.GetHostEntry(hostName);
				IPAddress ipAddress = Adapters.GetHostAddress(ipHostEntry);
				// When no address is chosen, hostName keeps the machine name as text instead of an
				// address.
				if (ipAddress != null) {
					Logger.log(3, "identityServer Server Resolved ip of " + hostName + " as " + ipAddress.ToString());
					hostName = ipAddress.ToString();
				}
				// A configured "Interface" property takes precedence over the resolved value.
				// IPAddress.Parse below accepts only a literal address. If no address was resolved
				// and no Interface is set, the machine name reaches Parse, it throws, and the
				// outer catch returns -1 because nothing is bound yet.
				hostName = CALLABEXProperties.PropertyValue(strPropertyFile, "Interface", hostName);
				Logger.log(3,"identityServer Server Using ip " + hostName);
				// Port has no default; a missing or non-numeric value makes int.Parse throw before
				// Bind, which also yields -1.
				String strPort = CALLABEXProperties.PropertyValue(strPropertyFile, "Port");
				int iPort = int.Parse(strPort);
				IPEndPoint ipEndpoint = new IPEndPoint(IPAddress.Parse(hostName), iPort);
				serverSocket.Bind(ipEndpoint);
				Logger.log(3, "identityServer Server Connection state client local endpoint " + ipEndpoint);
				Logger.log(3, "identityServer Server Connection state bound " + serverSocket.IsBound);
				// Listening starts only after a successful Bind, so serverSocket.IsBound in the
				// outer catch separates failures before binding from failures after it.
				serverSocket.Listen(iBacklog);
				// From here on all traffic uses handler, and serverSocket is only closed on the
				// way out.
				Socket handler = serverSocket.Accept(); // we only want 1 per server - blocking
				// Log type and level are applied only after a client connects, so the setup
				// messages above were filtered by whatever Logger settings existed before this
				// call. Convert.ToInt32 throws on non-numeric values, and the outer catch then
				// returns 0 because the socket is already bound.
				String loggingtype = CALLABEXProperties.PropertyValue(strPropertyFile, "LoggingType", "1");
				String logginglevel = CALLABEXProperties.PropertyValue(strPropertyFile, "LoggingLevel", "3");
				Logger.iLogLevel = System.Convert.ToInt32(logginglevel);
				Logger.iLogType = System.Convert.ToInt32(loggingtype);
				DateTime now = DateTime.Now;
				Logger.log(1, String.Format("Begins {0:R}", now));

				// Each pass reads and fully serves one command. Only a completed extract or load
				// returns to the top of the loop; "bye", unknown commands and every error return
				// from the method. A client can therefore run several extracts and loads, in any
				// order, before "bye".
				while (true) {
					// Taken fresh on each pass and handed to SendTo and the reply writers. This
					// line sits outside the inner try, so a failure here goes to the outer catch
					// instead of sending an error reply.
					IPEndPoint ipEndpointS = (IPEndPoint)handler.RemoteEndPoint;
					// Any exception thrown while a command is served lands in the catch at the end
					// of the loop. This includes adapter failures, a non-numeric resource number
					// and the CustomException from TransmitRecord. That catch sends "Error:
					// identityServer Adapter" plus the last message and closes the session.
					try {
						receivedString = Adapters.Receive(handler);
						Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
						Logger.log(3,"identityServer Server Connection state client remote endpoint " + handler.RemoteEndPoint);
						// Runs once per command, before any PropertyExists check that the command
						// makes.
						CALLABEXProperties.PropertyReset(strPropertyFile); // for new propertiesFile
						// The extract exchange runs in this order: client "extract", server "OK
						// extract", client adapter name and number, server "OK " plus that text
						// once extraction ends. Then client "header", server the column line,
						// client "data", and server one "Record" line per row, each awaiting a
						// client reply, followed by "eof". A wrong word at any step ends the
						// session with an error reply.
						if (receivedString.Equals("extract")) {
							Logger.log(3,"identityServer Server sent OK extract");
							Adapters.Transmit(handler,"OK extract");
							receivedString = Adapters.Receive(handler);
							Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
							// Element 0 must be the adapter name and element 1 its resource
							// number. Element 1 goes through int.Parse, so a non-numeric part
							// throws and is answered by the loop's catch instead of the branch
							// below.
							String[] adapterResourceInstance = Transforms.SplitNumeric(receivedString);
							// Fewer than two parts means no resource number was given; the error
							// is echoed to the client and both sockets are closed with result 0.
							if (adapterResourceInstance.Length < 2) {
								Logger.log(1,"Error: Bad property " + receivedString + " must be numeric");
								Adapters.Transmit(handler,"Error: Bad property " + receivedString + " must be numeric");
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							// strAdapter keeps the exact variant that was sent, so
							// "ActiveDirectoryIdentity" looks up ActiveDirectoryIdentityResource
							// keys, not ActiveDirectoryResource ones.
							String strAdapter = adapterResourceInstance[0];
							int iResource = int.Parse(adapterResourceInstance[1]);
							// Reset per request; it is only logged after the adapter's Extract
							// returns.
							int extractCount = 0;
							// Each adapter branch below follows the same outline. It checks that
							// "<name>Resource<n>" exists, initialises and loads the properties,
							// requires a non-empty resource, clears the shared tables, extracts,
							// acknowledges, then runs the header and data handshake. Names are
							// matched case-sensitively, so "activedirectory" falls through to the
							// unknown-adapter reply.
							if ( strAdapter.Equals("ActiveDirectory") || strAdapter.Equals("ActiveDirectoryIdentity")) {
								// When the requested number has no property, the else far below
								// replies "Error " plus the request text and ends the session.
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									ActiveDirectory ad = new ActiveDirectory();
									Hashtable ht_CSN = new Hashtable(StringComparer.CurrentCultureIgnoreCase);
									AdapterPropertyValues adPropertyValues = new AdapterPropertyValues();
									// The PropertyInit result replaces the empty instance created
									// just above; its stPropertiesFile names the file that the
									// loads read.
									adPropertyValues = ad.PropertyInit();
									// Every resource number from 1 up to the requested one is
									// loaded in order, each call receiving the values the previous
									// call returned. A request for resource 3 therefore runs
									// PropertyLoad for 1, 2 and 3, and the values after the last
									// call are the ones used.
									for (int i = 1; i <= iResource; i++) {
										adPropertyValues = ad.PropertyLoad(adPropertyValues.stPropertiesFile, strAdapter, adPropertyValues, i);
									}
									// A resource that exists but loads with an empty stResource
									// goes to the "- null" error reply below; nothing is cleared
									// or extracted in that case.
									if (adPropertyValues.stResource.Length > 0) {
									// Clearing dt and both tables first keeps rows from an earlier
									// extract on this connection out of this reply.
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									Logger.log(1, strAdapter + iResource + " " + adPropertyValues.stName);
									// Extract fills dt and the two tables through ref; only dt is
									// sent on, and the returned count is only logged.
									extractCount = ad.Extract(adPropertyValues, ref dt, ref ht_State, ref ht_Action);
									Logger.log(1, "Extracted " + extractCount + " Accounts");
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									// The acknowledgement is "OK " followed by the request text.
									// It is sent only after Extract finishes, so the client's wait
									// covers the whole extraction.
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
									// Reads up to 256 bytes in a single call, and the decoded text
									// must equal "header" exactly, with the same case and no
									// trailing characters.
									bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
									receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										// The column line is sent without waiting for an
										// acknowledgement; the next message read must be "data".
										TransmitHeader(handler, ipEndpointS, dt);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											// TransmitRecord ends with "eof", after which control
											// returns to the top of the command loop for the next
											// command.
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											// Anything other than "data" after the header ends the
											// session; the reply echoes the unexpected text after
											// "Error ".
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										// Anything other than "header" after the acknowledgement
										// ends the session in the same way.
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									// This is the empty-resource case, as opposed to a missing
									// property; the log line runs the text length straight after
									// "null".
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								// Missing "<name>Resource<n>" property; the log gives the number,
								// while the client gets the request text.
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
							// CSV
							else if (strAdapter.Equals("CSV") || strAdapter.Equals("CSVIdentity")) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									CSV cs = new CSV();
									AdapterPropertyValues csPropertyValues = new AdapterPropertyValues();
									csPropertyValues = cs.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										csPropertyValues = cs.PropertyLoad(csPropertyValues.stPropertiesFile, strAdapter, csPropertyValues, i);
									}
									if (csPropertyValues.stResource.Length > 0) {
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									// Base used for relative resources; the trailing backslash is
									// added here, so the stored resource must not start with one.
									String root = Directory.GetCurrentDirectory() + "\\";
									String resource = csPropertyValues.stResource;
									if (resource.Substring(1,1) != ":" && resource.Substring(0,2) != "\\\\" ) {
										resource = root + resource;
									}
									Logger.log(1, strAdapter + iResource + " " + csPropertyValues.stName);
									// The resolved path and the properties are passed separately,
									// so the properties still carry the unresolved resource text.
									extractCount = cs.Extract(resource, csPropertyValues, ref dt, ref ht_State, ref ht_Action);
									Logger.log(1, "Extracted " + extractCount + " Accounts");
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
									bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
									receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										TransmitHeader(handler, ipEndpointS, dt);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
							else if (strAdapter.Equals("Database") || strAdapter.Equals("DatabaseIdentity")) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									Database db = new Database();
									AdapterPropertyValues dbPropertyValues = new AdapterPropertyValues();
									dbPropertyValues = db.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										dbPropertyValues = db.PropertyLoad(dbPropertyValues.stPropertiesFile, strAdapter, dbPropertyValues, i);
									}
									if (dbPropertyValues.stResource.Length > 0) {
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									Logger.log(1, strAdapter + iResource + " " + dbPropertyValues.stName);
									// Same four-argument Extract as the directory adapters; the
									// tables are filled through ref and only dt is transmitted.
									extractCount = db.Extract(dbPropertyValues, ref dt, ref ht_State, ref ht_Action);
									Logger.log(1, "Extracted " + extractCount + " Accounts");
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
									bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
									receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										TransmitHeader(handler, ipEndpointS, dt);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
								// Exchange
							else if (strAdapter.Equals("Exchange")) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									Exchange ex = new Exchange();
									AdapterPropertyValues exPropertyValues = new AdapterPropertyValues();
									exPropertyValues = ex.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										exPropertyValues = ex.PropertyLoad(exPropertyValues.stPropertiesFile, strAdapter, exPropertyValues, i);
									}
									if (exPropertyValues.stResource.Length > 0) {
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									Logger.log(1, strAdapter + iResource + " " + exPropertyValues.stName);
									// ex names the Exchange adapter here, not an exception; it is
									// scoped to this branch.
									extractCount = ex.Extract(exPropertyValues, ref dt, ref ht_State, ref ht_Action);
									Logger.log(1, "Extracted " + extractCount + " Mailboxes");
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
									bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
									receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										TransmitHeader(handler, ipEndpointS, dt);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
							// EXCEL
							else if (strAdapter.Equals("Excel")) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									Excel ex = new Excel();
									AdapterPropertyValues excelPropertyValues = new AdapterPropertyValues();
									excelPropertyValues = ex.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										excelPropertyValues = ex.PropertyLoad(excelPropertyValues.stPropertiesFile, strAdapter, excelPropertyValues, i);
									}
									if (excelPropertyValues.stResource.Length > 0) {
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									String root = Directory.GetCurrentDirectory() + "\\";
									String resource = excelPropertyValues.stResource;
									// Same relative-path rule as the CSV branch: no ':' second and
									// no leading double backslash means the path is prefixed with
									// the current directory.
									if (resource.Substring(1,1) != ":" && resource.Substring(0,2) != "\\\\" ) {
										resource = root + resource;
									}
									Logger.log(1, strAdapter + iResource + " " + excelPropertyValues.stName);
									extractCount = ex.Extract(resource, excelPropertyValues, ref dt, ref ht_State, ref ht_Action);
									Logger.log(1, "Extracted " + extractCount + " Accounts");
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
									bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
									receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										TransmitHeader(handler, ipEndpointS, dt);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
							else if (strAdapter.Equals("JSON")) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									JSON js = new JSON();
									AdapterPropertyValues jsPropertyValues = new AdapterPropertyValues();
									jsPropertyValues = js.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										jsPropertyValues = js.PropertyLoad(jsPropertyValues.stPropertiesFile, strAdapter, jsPropertyValues, i);
									}
									if (jsPropertyValues.stResource.Length > 0) {
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									Logger.log(1, strAdapter + iResource + " " + jsPropertyValues.stName);
									extractCount = js.Extract(jsPropertyValues, ref dt, ref ht_State, ref ht_Action);
									Logger.log(1, "Extracted " + extractCount + " Accounts");
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
									bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
									receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										TransmitHeader(handler, ipEndpointS, dt);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
							// LDAP
							else if (strAdapter.Equals("LDAP")) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									LDAP la = new LDAP();
									AdapterPropertyValues ldaPropertyValues = new AdapterPropertyValues();
									ldaPropertyValues = la.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										ldaPropertyValues = la.PropertyLoad(ldaPropertyValues.stPropertiesFile, strAdapter, ldaPropertyValues, i);
									}
									if (ldaPropertyValues.stResource.Length > 0) {
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									Logger.log(1, strAdapter + iResource + " " + ldaPropertyValues.stName);
									extractCount = la.Extract(ldaPropertyValues, ref dt, ref ht_State, ref ht_Action);
									Logger.log(1, "Extracted " + extractCount + " Accounts");
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
									bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
									receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										TransmitHeader(handler, ipEndpointS, dt);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
							// LDIF Import
							else if (strAdapter.Equals("LDIF")) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									LDIF lf = new LDIF();
									AdapterPropertyValues ldfPropertyValues = new AdapterPropertyValues();
									ldfPropertyValues = lf.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										ldfPropertyValues = lf.PropertyLoad(ldfPropertyValues.stPropertiesFile, strAdapter, ldfPropertyValues, i);
									}
									if (ldfPropertyValues.stResource.Length > 0) {
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									String root = Directory.GetCurrentDirectory() + "\\";
									String resource = ldfPropertyValues.stResource;
									if (resource.Substring(1,1) != ":" && resource.Substring(0,2) != "\\\\" ) {
										resource = root + resource;
									}
									Logger.log(1, strAdapter + iResource + " " + ldfPropertyValues.stName);
									// The returned count is what gets logged as extracted
									// accounts; this adapter gets no state or action table.
									extractCount = lf.Extract(ldfPropertyValues, resource, ref dt);
									Logger.log(1, "Extracted " + extractCount + " Accounts");
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
									bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
									receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										TransmitHeader(handler, ipEndpointS, dt);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
							else if (strAdapter.Equals("HomeShare")) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									HomeShare hs = new HomeShare();
									AdapterPropertyValues homePropertyValues = new AdapterPropertyValues();
									homePropertyValues = hs.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										homePropertyValues = hs.PropertyLoad(homePropertyValues.stPropertiesFile, strAdapter, homePropertyValues, i);
									}
									if (homePropertyValues.stResource.Length > 0) {
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									Logger.log(1, strAdapter + iResource + " " + homePropertyValues.stName);
									extractCount = hs.Extract(homePropertyValues, ref dt, ref ht_State, ref ht_Action);
									Logger.log(1, "Extracted " + extractCount + " Accounts");
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
									bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
									receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										TransmitHeader(handler, ipEndpointS, dt);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
							else if (strAdapter.Equals("Remote") || strAdapter.Equals("RemoteIdentity")) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									Remote rm = new Remote();
									AdapterPropertyValues remotePropertyValues = new AdapterPropertyValues();
									remotePropertyValues = rm.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										remotePropertyValues = rm.PropertyLoad(remotePropertyValues.stPropertiesFile, strAdapter, remotePropertyValues, i);
									}
									if (remotePropertyValues.stResource.Length > 0) {
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									Logger.log(1, strAdapter + iResource + " " + remotePropertyValues.stName);
									extractCount = rm.Extract(remotePropertyValues, ref dt, ref ht_State, ref ht_Action);
									Logger.log(1, "Extracted " + extractCount + " Accounts");
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
									bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
									receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										TransmitHeader(handler, ipEndpointS, dt);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
							// SalesForce
							else if (strAdapter.Equals("SForce")) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									Sforce sf = new Sforce();
									AdapterPropertyValues sforcePropertyValues = new AdapterPropertyValues();
									sforcePropertyValues = sf.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										sforcePropertyValues = sf.PropertyLoad(sforcePropertyValues.stPropertiesFile, strAdapter, sforcePropertyValues, i);
									}
									if (sforcePropertyValues.stResource.Length > 0) {
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									Logger.log(1, strAdapter + iResource + " " + sforcePropertyValues.stName);
									extractCount = sf.Extract(sforcePropertyValues, ref dt, ref ht_State, ref ht_Action);
									Logger.log(1, "Extracted " + extractCount + " Accounts");
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
									bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
									receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										TransmitHeader(handler, ipEndpointS, dt);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
							// Template
							else if (strAdapter.Equals("TemplateIdentity")) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									Template te = new Template();
									AdapterPropertyValues templatePropertyValues = new AdapterPropertyValues();
									templatePropertyValues = te.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										templatePropertyValues = te.PropertyLoad(templatePropertyValues.stPropertiesFile, strAdapter, templatePropertyValues, i);
									}
									if (templatePropertyValues.stResource.Length > 0) {
										dt.Clear();
										ht_Action.Clear();
										ht_State.Clear();
										Logger.log(1, strAdapter + iResource + " " + templatePropertyValues.stName);
										// The adapter starts at the running offset, and the offset
										// then grows by this extract's count. Two extracts of 8
										// rows get starting rows 0 and 8, and the next one gets
										// 16.
										te.iRow = iRow;
										extractCount = te.Extract(templatePropertyValues, ref dt, ref ht_State, ref ht_Action);
										Logger.log(1, "Extracted " + extractCount + " Accounts");
										iRow += extractCount;
										Logger.log(3, "identityServer Server sent resource OK " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("header")) {
											TransmitHeader(handler, ipEndpointS, dt);
											bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
											receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
											Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
											if (receivedString.Equals("data")) {
												TransmitRecord(handler, ipEndpointS, dt);
											}
											else {
												Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
												bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
												handler.Shutdown(SocketShutdown.Both);
												handler.Disconnect(true);
												handler.Close();
												serverSocket.Close();
												return 0;
											}
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else if (strAdapter.Equals("Template")) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									Template te = new Template();
									AdapterPropertyValues templatePropertyValues = new AdapterPropertyValues();
									templatePropertyValues = te.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										templatePropertyValues = te.PropertyLoad(templatePropertyValues.stPropertiesFile, strAdapter, templatePropertyValues, i);
									}
									if (templatePropertyValues.stResource.Length > 0) {
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									Logger.log(1, strAdapter + iResource + " " + templatePropertyValues.stName);
									// Uses the offset kept for plain Template extracts,
									// independent of the TemplateIdentity offset.
									te.iRow = iTemplateManualExtract;
									extractCount = te.Extract(templatePropertyValues, ref dt, ref ht_State, ref ht_Action);
									Logger.log(1, "Extracted " + extractCount + " Accounts");
									iTemplateManualExtract += extractCount;
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									Adapters.Transmit(handler,"OK " + receivedString);
									receivedString = Adapters.Receive(handler);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										TransmitHeader(handler, ipEndpointS, dt);
										receivedString = Adapters.Receive(handler);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											// The client receives the same text that is logged,
											// including the length of the unexpected message.
											Adapters.Transmit(handler, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										Adapters.Transmit(handler, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									// This reply text has no "Error:" prefix, unlike the other
									// Template error replies.
									Adapters.Transmit(handler, "identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								Adapters.Transmit(handler, "Error: identityServer Server bad adapter instance " + iResource);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
							// TextFile
							else if (strAdapter.Equals("TextFile")) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									TextFile tf = new TextFile();
									AdapterPropertyValues txPropertyValues = new AdapterPropertyValues();
									txPropertyValues = tf.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										txPropertyValues = tf.PropertyLoad(txPropertyValues.stPropertiesFile, strAdapter, txPropertyValues, i);
									}
									if (txPropertyValues.stResource.Length > 0) {
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									String root = Directory.GetCurrentDirectory() + "\\";
									String resource = txPropertyValues.stResource;
									// A relative name such as "accounts.txt" is joined to the
									// current directory; absolute drive or share paths pass
									// through unchanged.
									if (resource.Substring(1,1) != ":" && resource.Substring(0,2) != "\\\\" ) {
										resource = root + resource;
									}
									Logger.log(1, strAdapter + iResource + " " + txPropertyValues.stName);
									extractCount = tf.Extract(resource, txPropertyValues, ref dt, ref ht_State, ref ht_Action);
									Logger.log(1, "Extracted " + extractCount + " Accounts");
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
									bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
									receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										TransmitHeader(handler, ipEndpointS, dt);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
							else if (strAdapter.Equals("Unix") || strAdapter.Equals("UnixIdentity")) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									Unix ux = new Unix();
									Hashtable arrEntitlements = new Hashtable(StringComparer.CurrentCultureIgnoreCase);
									AdapterPropertyValues unixPropertyValues = ux.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										unixPropertyValues = ux.PropertyLoad(unixPropertyValues.stPropertiesFile, strAdapter, unixPropertyValues, i);
									}
									if (unixPropertyValues.stResource.Length > 0) {
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									Logger.log(1, strAdapter + iResource + " " + unixPropertyValues.stName);
									// Unix Extract takes a fifth ref table, which is created for
									// this request and dropped when the branch ends, so none of
									// its contents reach the client.
									extractCount = ux.Extract(unixPropertyValues, ref dt, ref ht_State, ref ht_Action, ref arrEntitlements);
									Logger.log(1, "Extracted " + extractCount + " Accounts");
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
									bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
									receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										TransmitHeader(handler, ipEndpointS, dt);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
							else if (strAdapter.Equals("WindowsLocal") ) {
								if (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ iResource)) {
									WinLocal wl = new WinLocal();
									Hashtable arrEntitlements = new Hashtable(StringComparer.CurrentCultureIgnoreCase);
									AdapterPropertyValues winPropertyValues = new AdapterPropertyValues();
									winPropertyValues = wl.PropertyInit();
									for (int i = 1; i <= iResource; i++) {
										winPropertyValues = wl.PropertyLoad(winPropertyValues.stPropertiesFile, strAdapter, winPropertyValues, i);
									}
									if (winPropertyValues.stResource.Length > 0) {
									dt.Clear();
									ht_Action.Clear();
									ht_State.Clear();
									Logger.log(1, strAdapter + iResource + " " + winPropertyValues.stName);
									extractCount = wl.Extract(winPropertyValues, ref dt, ref ht_State, ref ht_Action);
									Logger.log(1, "Extracted " + extractCount + " Accounts");
									Logger.log(3, "identityServer Server sent resource OK " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("OK " + receivedString), ipEndpointS);
									bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
									receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
									Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
									if (receivedString.Equals("header")) {
										TransmitHeader(handler, ipEndpointS, dt);
										bytesRecv = handler.Receive(buffer, 256, SocketFlags.None);
										receivedString = Encoding.UTF8.GetString(buffer, 0, bytesRecv);
										Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
										if (receivedString.Equals("data")) {
											TransmitRecord(handler, ipEndpointS, dt);
										}
										else {
											Logger.log(1, "Error: identityServer Server Expected data " + receivedString.Length + " " + receivedString);
											bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
											handler.Shutdown(SocketShutdown.Both);
											handler.Disconnect(true);
											handler.Close();
											serverSocket.Close();
											return 0;
										}
									}
									else {
										Logger.log(1, "Error: identityServer Server Expected header " + receivedString.Length + " " + receivedString);
										bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
										handler.Shutdown(SocketShutdown.Both);
										handler.Disconnect(true);
										handler.Close();
										serverSocket.Close();
										return 0;
									}
								}
								else {
									Logger.log(1, "Error: identityServer Server bad adapter instance - null" + receivedString.Length + " " + receivedString);
									bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
									handler.Shutdown(SocketShutdown.Both);
									handler.Disconnect(true);
									handler.Close();
									serverSocket.Close();
									return 0;
								}
							}
							else {
								Logger.log(1, "Error: identityServer Server bad adapter instance " + iResource);
								bytesSent = handler.SendTo(Encoding.UTF8.GetBytes("Error " + receivedString), ipEndpointS);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
							}
							else {
								// No branch matched the adapter name; the reply repeats the
								// request text and the session ends with 0.
								Logger.log(1,"Error: identityServer Bad adapter " + receivedString);
								Adapters.Transmit(handler,"Error: identityServer Bad adapter " + receivedString);
								handler.Shutdown(SocketShutdown.Both);
								handler.Disconnect(true);
								handler.Close();
								serverSocket.Close();
								return 0;
							}
						}
						else if (receivedString.Contains("load")) {
							// The operation is everything after the first five characters, so
							// "load X" gives "X". A bare "load" is only four characters, so
							// Substring throws and the loop's catch answers.
							String strOp = receivedString.Substring(5);
							Logger.log(1, "strOp " + strOp);
							System.Collections.ArrayList arrDelta = new System.Collections.ArrayList();
							// true while more change lines are expected; set to false by "eof".
							bool bBreak = true;
							// "OK load" is sent before each read, so the first one acknowledges
							// the command and each later one acknowledges the line just stored.
							while (bBreak) {
								Logger.log(3,"identityServer Server sent OK load");
								Adapters.Transmit(handler,"OK load");
								receivedString = Adapters.Receive(handler);
								Logger.log(3,"identityServer Server Received " + receivedString.Length + " " + receivedString);
								// "eof" only ends the loop and is not stored; every other line,
								// including an empty one, is added to arrDelta in arrival order.
								if (receivedString.Equals("eof")) {
									bBreak = false;
								}
								else
								arrDelta.Add(receivedString);
							}
							Logger.log(3,"identityServer Server sent OK eof");
							Adapters.Transmit(handler, "OK eof");
							// Results from every adapter type are gathered here in a fixed order:
							// ActiveDirectory, HomeShare, Exchange, LDAP, Database, Remote, Unix,
							// WindowsLocal. No other adapter type is loaded by this command.
							System.Collections.ArrayList arrResult = new System.Collections.ArrayList();
							int ii;
							// Each adapter type has its own try. An exception adds one "Error:
							// identityServer" line to the results and skips the rest of that
							// type's resources, while the following types still run.
							try {
								// Resources are visited from 1 upward while "<name>Resource<n>"
								// exists. Properties are read from strPropertyFile, and each
								// number's load receives the previous number's values. With
								// properties for 1, 2 and 4 only, resources 1 and 2 are processed
								// and 4 is never reached.
								if (CALLABEXProperties.PropertyExists("ActiveDirectoryResource"+ 1)) {
									String strAdapter = "ActiveDirectory";
									ii = 1;
									ActiveDirectory ad = new ActiveDirectory();
									AdapterPropertyValues adPropertyValues = new AdapterPropertyValues();
									adPropertyValues = ad.PropertyInit();
									while (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ ii)) {
										adPropertyValues = ad.PropertyLoad(strPropertyFile, strAdapter, adPropertyValues, ii);
										// A resource that loads with an empty stResource is
										// skipped silently, and the loop still advances to the
										// next number.
										if (adPropertyValues.stResource.Length > 0) {
											// Selects from arrDelta the lines for the key formed
											// from the adapter name and number, such as
											// "ActiveDirectory2". A resource with no matching
											// lines is skipped without calling Load.
											System.Collections.ArrayList arrResourceActions = Transaction.GetResourceActions(strAdapter + ii, arrDelta);
											if (arrResourceActions.Count > 0) {
												Logger.log(1, strAdapter + ii + " " + adPropertyValues.stName);
												// The operation text, the shared message settings
												// and validString are passed on, and whatever list
												// Load returns is appended in order.
												System.Collections.ArrayList arrBatchResult = ad.Load(adPropertyValues, arrResourceActions, strOp, callabexMessage, validString);
												arrResult.AddRange(arrBatchResult);
											}
										}
										ii++;
									}
									ad = null;
								}
							}
							catch ( Exception ex ) {
								Logger.log(1,"Error: identityServer " + ex.Message);
								Logger.log(3,ex.StackTrace);
								arrResult.Add("Error: identityServer " + ex.Message);
							}
							try {
								// HomeShare Load gets only the properties, its actions and the
								// operation, with no message settings.
								if (CALLABEXProperties.PropertyExists("HomeShareResource" + 1)) {
									String strAdapter = "HomeShare";
									ii = 1;
									HomeShare hs = new HomeShare();
									AdapterPropertyValues homePropertyValues = new AdapterPropertyValues();
									homePropertyValues = hs.PropertyInit();
									while (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ ii)) {
										homePropertyValues = hs.PropertyLoad(strPropertyFile, strAdapter, homePropertyValues, ii);
										if (homePropertyValues.stResource.Length > 0) {
											System.Collections.ArrayList arrResourceActions = Transaction.GetResourceActions(strAdapter + ii, arrDelta);
											if (arrResourceActions.Count > 0) {
												Logger.log(1, strAdapter + ii + " " + homePropertyValues.stName);
												// The batch results keep their order, so the client
												// sees them in the order they were produced.
												System.Collections.ArrayList arrBatchResult = hs.Load(homePropertyValues, arrResourceActions, strOp);
												arrResult.AddRange(arrBatchResult);
											}
										}
										ii++;
									}
									hs = null;
								}
							}
							catch ( Exception ex ) {
								Logger.log(1,"Error: identityServer " + ex.Message);
								Logger.log(3,ex.StackTrace);
								arrResult.Add("Error: identityServer " + ex.Message);
							}
							try {
								// ex is the Exchange adapter inside the try, while the catch's own
								// ex names the exception.
								if (CALLABEXProperties.PropertyExists("ExchangeResource" + 1)) {
									String strAdapter = "Exchange";
									ii = 1;
									Exchange ex = new Exchange();
									AdapterPropertyValues exchangePropertyValues = new AdapterPropertyValues();
									exchangePropertyValues = ex.PropertyInit();
									while (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ ii)) {
										exchangePropertyValues = ex.PropertyLoad(strPropertyFile, strAdapter, exchangePropertyValues, ii);
										if (exchangePropertyValues.stResource.Length > 0) {
											System.Collections.ArrayList arrResourceActions = Transaction.GetResourceActions(strAdapter + ii, arrDelta);
											if (arrResourceActions.Count > 0) {
												Logger.log(1, strAdapter + ii + " " + exchangePropertyValues.stName);
												// Exchange Load also receives the resource's
												// stManualDo value and a true flag, and no message
												// settings.
												System.Collections.ArrayList arrBatchResult = ex.Load(exchangePropertyValues, arrResourceActions, strOp, exchangePropertyValues.stManualDo, true);
												arrResult.AddRange(arrBatchResult);
											}
										}
										ii++;
									}
									ex = null;
								}
							}
							catch ( Exception ex ) {
								Logger.log(1,"Error: identityServer " + ex.Message);
								Logger.log(3,ex.StackTrace);
								arrResult.Add("Error: identityServer " + ex.Message);
							}
							try {
								// LDAP resources are loaded with the message settings, like
								// ActiveDirectory.
								if (CALLABEXProperties.PropertyExists("LDAPResource" + 1)) {
									String strAdapter = "LDAP";
									ii = 1;
									LDAP la = new LDAP();
									AdapterPropertyValues ldaPropertyValues = new AdapterPropertyValues();
									ldaPropertyValues = la.PropertyInit();
									while (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ ii)) {
										ldaPropertyValues = la.PropertyLoad(strPropertyFile, strAdapter, ldaPropertyValues, ii);
										if (ldaPropertyValues.stResource.Length > 0) {
											System.Collections.ArrayList arrResourceActions = Transaction.GetResourceActions(strAdapter + ii, arrDelta);
											if (arrResourceActions.Count > 0) {
												Logger.log(1, strAdapter + ii + " " + ldaPropertyValues.stName);
												// Same argument shape as the ActiveDirectory Load:
												// properties, actions, operation, message settings
												// and validString.
												System.Collections.ArrayList arrBatchResult = la.Load(ldaPropertyValues, arrResourceActions, strOp, callabexMessage, validString);
												arrResult.AddRange(arrBatchResult);
											}
										}
										ii++;
									}
									la = null;
								}
							}
							catch ( Exception ex ) {
								Logger.log(1,"Error: identityServer " + ex.Message);
								Logger.log(3,ex.StackTrace);
								arrResult.Add("Error: identityServer " + ex.Message);
							}
							try {
								// Database resources are visited in the same contiguous numbering.
								if (CALLABEXProperties.PropertyExists("DatabaseResource" + 1)) {
									String strAdapter = "Database";
									ii = 1;
									Database db = new Database();
									AdapterPropertyValues dbPropertyValues = new AdapterPropertyValues();
									dbPropertyValues = db.PropertyInit();
									while (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ ii)) {
										dbPropertyValues = db.PropertyLoad(strPropertyFile, strAdapter, dbPropertyValues, ii);
										if (dbPropertyValues.stResource.Length > 0) {
											System.Collections.ArrayList arrResourceActions = Transaction.GetResourceActions(strAdapter + ii, arrDelta);
											if (arrResourceActions.Count > 0) {
												Logger.log(1, strAdapter + ii + " " + dbPropertyValues.stName);
												// Database Load gets an empty string before the
												// message settings and a true flag after
												// validString.
												System.Collections.ArrayList arrBatchResult = db.Load(dbPropertyValues, arrResourceActions, strOp, "", callabexMessage, validString, true);
												arrResult.AddRange(arrBatchResult);
											}
										}
										ii++;
									}
									db = null;
								}
							}
							catch ( Exception ex ) {
								Logger.log(1,"Error: identityServer " + ex.Message);
								Logger.log(3,ex.StackTrace);
								arrResult.Add("Error: identityServer " + ex.Message);
							}
							try {
								// Remote resources are visited only when RemoteResource1 exists.
								if (CALLABEXProperties.PropertyExists("RemoteResource" + 1)) {
									String strAdapter = "Remote";
									ii = 1;
									Remote rm = new Remote();
									AdapterPropertyValues remotePropertyValues = new AdapterPropertyValues();
									remotePropertyValues = rm.PropertyInit();
									while (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ ii)) {
										remotePropertyValues = rm.PropertyLoad(strPropertyFile, strAdapter, remotePropertyValues, ii);
										if (remotePropertyValues.stResource.Length > 0) {
											System.Collections.ArrayList arrResourceActions = Transaction.GetResourceActions(strAdapter + ii, arrDelta);
											if (arrResourceActions.Count > 0) {
												Logger.log(1, strAdapter + ii + " " + remotePropertyValues.stName);
												// Same argument shape as the ActiveDirectory and
												// LDAP loads.
												System.Collections.ArrayList arrBatchResult = rm.Load(remotePropertyValues, arrResourceActions, strOp, callabexMessage, validString);
												arrResult.AddRange(arrBatchResult);
											}
										}
										ii++;
									}
									rm = null;
								}
							}
							catch ( Exception ex ) {
								Logger.log(1,"Error: identityServer " + ex.Message);
								Logger.log(3,ex.StackTrace);
								arrResult.Add("Error: identityServer " + ex.Message);
							}
							try {
								// Unix resources are visited in order; Load receives no
								// entitlement table here.
								if (CALLABEXProperties.PropertyExists("UnixResource" + 1)) {
									String strAdapter = "Unix";
									ii = 1;
									Unix ux = new Unix();
									AdapterPropertyValues unixPropertyValues = new AdapterPropertyValues();
									unixPropertyValues = ux.PropertyInit();
									while (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ ii)) {
										unixPropertyValues = ux.PropertyLoad(strPropertyFile, strAdapter, unixPropertyValues, ii);
										if (unixPropertyValues.stResource.Length > 0) {
											System.Collections.ArrayList arrResourceActions = Transaction.GetResourceActions(strAdapter + ii, arrDelta);
											if (arrResourceActions.Count > 0) {
												Logger.log(1, strAdapter + ii + " " + unixPropertyValues.stName);
												// Unix Load uses the same argument shape as
												// Database, with an empty string and a true flag.
												System.Collections.ArrayList arrBatchResult = ux.Load(unixPropertyValues, arrResourceActions, strOp, "", callabexMessage, validString, true);
												arrResult.AddRange(arrBatchResult);
											}
										}
										ii++;
									}
									ux = null;
								}
							}
							catch ( Exception ex ) {
								Logger.log(1,"Error: identityServer " + ex.Message);
								Logger.log(3,ex.StackTrace);
								arrResult.Add("Error: identityServer " + ex.Message);
							}
							try {
								// WindowsLocal is visited last, so its results come at the end of
								// the list sent back.
								if (CALLABEXProperties.PropertyExists("WindowsLocalResource" + 1)) {
									String strAdapter = "WindowsLocal";
									ii = 1;
									WinLocal wl = new WinLocal();
									AdapterPropertyValues winPropertyValues = new AdapterPropertyValues();
									winPropertyValues = wl.PropertyInit();
									while (CALLABEXProperties.PropertyExists(strAdapter + "Resource"+ ii)) {
										winPropertyValues = wl.PropertyLoad(strPropertyFile, strAdapter, winPropertyValues, ii);
										if (winPropertyValues.stResource.Length > 0) {
											System.Collections.ArrayList arrResourceActions = Transaction.GetResourceActions(strAdapter + ii, arrDelta);
											if (arrResourceActions.Count > 0) {
												Logger.log(1, strAdapter + ii + " " + winPropertyValues.stName);
												System.Collections.ArrayList arrBatchResult = wl.Load(winPropertyValues, arrResourceActions, strOp, callabexMessage, validString);
												arrResult.AddRange(arrBatchResult);
											}
										}
										ii++;
									}
									wl = null;
								}
							}
							catch ( Exception ex ) {
								// This catch omits the "identityServer" prefix, so its result line
								// reads "Error: " followed by the exception message.
								Logger.log(1,"Error: " + ex.Message);
								Logger.log(3,ex.StackTrace);
								arrResult.Add("Error: " + ex.Message);
							}
							// Results are sent only after every adapter type has run, and the loop
							// then waits for the next command.
							TransmitResult(handler, ipEndpointS, arrResult);
						}
						else if (receivedString.Equals("bye")) {
							// Normal end of a session: the finish time is logged and both sockets
							// are closed with result 0.
							Logger.log(3,"identityServer Server bye - shutdown");
							DateTime then = DateTime.Now;
							Logger.log(1,String.Format("Finished {0:R}", then));
							handler.Shutdown(SocketShutdown.Both);
							handler.Disconnect(true);
							handler.Close();
							serverSocket.Close();
							return 0;
						}
						else  {
							// Commands are compared as exact text, apart from load, which only
							// needs to contain "load". Anything else ends the session with an
							// error naming the text received.
							Logger.log(1, "Error: identityServer Bad function " + receivedString + " in set extract, load, bye");
							Adapters.Transmit(handler, "Error: Bad function " + receivedString);
							handler.Shutdown(SocketShutdown.Both);
							handler.Disconnect(true);
							handler.Close();
							serverSocket.Close();
							return 0;
						}
					}
					catch ( Exception e ) {
						// Reached by any exception from a command on this connection. The client
						// gets "Error: identityServer Adapter" plus the last message, and the
						// method returns 0. An exception from this error reply itself goes to the
						// outer catch.
						Logger.log(1, "Error: identityServer ServerSocket Extract " + e.Message);
						Logger.log(2,e.StackTrace);
						Adapters.Transmit(handler, "Error: identityServer Adapter " + receivedString);
						handler.Shutdown(SocketShutdown.Both);
						handler.Disconnect(true);
						handler.Close();
						serverSocket.Close();
						return 0;
					}
				}
			}
			catch ( Exception ex ) {
				// Reached by failures before the command loop (resolving, binding, listening,
				// accepting, log settings), by an error while capturing the remote endpoint, and
				// by a failure inside the inner error reply.
				Logger.log(1, "Error: identityServer ServerSocket Extract " + ex.Message);
				Logger.log(2,ex.StackTrace);
				int iResult = serverSocket.IsBound ? 0 : -1; // -1: it could not listen
				serverSocket.Close();
				return iResult;
			}
		}

		/// <summary>
		/// Sends each result after first reading one client message, whose content is only logged.
		/// After the last result it reads once more and sends "eof". With two results the order is
		/// receive, result 0, receive, result 1, receive, "eof". With none, only the final receive
		/// and "eof" happen.
		/// </summary>
		private static void TransmitResult(Socket serverSocket, IPEndPoint ipEndpointS, ArrayList arrResult) {
			String strTag;
			byte[] buffer = new byte[1024];
			for (int j = 0; j < arrResult.Count; j++) {
				// The client's message here acts only as a request for the next item.
				strTag = Adapters.Receive(serverSocket);
				Logger.log(3,"identityServer Server Received " + strTag.Length + " " + strTag);
				Logger.log(3,"identityServer Server sends " + arrResult[j]);
				// Each result is sent in its ToString form.
				Adapters.Transmit(serverSocket, arrResult[j].ToString());
			}
			// One last client message is expected even when arrResult is empty, so the client must
			// always ask once more to get "eof".
			strTag = Adapters.Receive(serverSocket);
			Logger.log(3,"identityServer Server sends eof" );
			Adapters.Transmit(serverSocket, "eof");
		}

		/// <summary>
		/// Sends every row of dt as "Record " plus its comma-joined values, in table row and column
		/// order. After each row it waits for a client message before sending the next, then ends
		/// with "eof". Any failure is logged and rethrown as CustomException, which ends the
		/// session through the loop's catch.
		/// </summary>
		private void TransmitRecord(Socket handler, IPEndPoint ipEndpointS, DataTable dt) {
			String strDelimiter = ",";
			try {
				byte[] buffer = new byte[1024];
				foreach (DataRow row in dt.Rows) {
					// This is the actual data from the table - the record
					String data = "";
					// Values are taken in column order, matching the names TransmitHeader sent.
					foreach (DataColumn column in dt.Columns) {
						// Each cell goes through ToString, so a DBNull cell becomes an empty field
						// between commas.
						String strRow = row[column].ToString();
						// A value that contains a comma is wrapped in double quotes so it stays
						// one field. The values jdoe, Doe, John and active become jdoe,"Doe,
						// John",active.
						if (strRow.Contains(strDelimiter)) {
							data = data + "\"" + strRow + "\"" + strDelimiter;
						}
						else {
							data = data + strRow + strDelimiter;
						}
					}
					// Drops the trailing comma that the loop adds after the last column.
					data = data.Substring(0,data.Length-1);
					Logger.log(5,"Record " + data);
					Adapters.Transmit(handler, "Record " + data);
					// Waits for the client's reply to this row; its content is not checked, but
					// the next row is not sent until it arrives.
					String strTag = Adapters.Receive(handler);
				}
				Logger.log(3,"identityServer Server sent eof");
				// Sent after the last row, or straight away when dt has no rows.
				Adapters.Transmit(handler, "eof");
			}
			catch ( Exception ex ) {
				// The original message and stack trace are logged here because the exception
				// thrown next carries only a fixed text.
				Logger.log(1,"Error: identityServer ServerSocket SendRecord " + ex.Message);
				Logger.log(2,ex.StackTrace);
				throw new CustomException("ServerSocket SendRecord ");
			}
		}

		/// <summary>
		/// Sends the column names joined by commas as one message, with no prefix and no quoting,
		/// and does not wait for a reply. Columns uid and name are sent as "uid,name".
		/// </summary>
		private void TransmitHeader(Socket handler, IPEndPoint ipEndpointS, DataTable dt) {
			String data = "";
			foreach (DataColumn column in dt.Columns) {
				// Each column's ToString result forms one field of the header line.
				data = data + column.ToString() + ",";
			}
			// Removes the comma left after the last column name.
			data = data.Substring(0,data.Length-1);
			Logger.log(5,"Header " + data);
			Adapters.Transmit(handler, data);
		}
	}
}
