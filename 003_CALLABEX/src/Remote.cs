using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Linq;
using CALLABEX;

namespace CALLABEX
{
	public class Remote
	{
		public string strVersion = "1.4.10";
		
		public Hashtable htLookupValues = new Hashtable(StringComparer.InvariantCultureIgnoreCase);             // Lookup values used in transforms
		public Hashtable htMetaIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		public Hashtable htStagingIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		public ArrayList alNoSync = new ArrayList();
		public Schema oSchema = new Schema();
		
		private Socket clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
		
		
		public string strAccountName       { get; set; }
		public string strActive            { get; set; }
		public string strDisplayName       { get; set; }
		public string strJoin              { get; set; }

///*
// *=============================================# Extract #=================================
// */
		public int Extract(AdapterPropertyValues stProperties, ref DataTable dt, ref Hashtable htUniqueValues, ref Hashtable htUniqueAttributes)
	    {
	        int         iLines = 0;
	        int         iRet;
			string      strDelimiter = ",";
			byte[]      recBuffer = new byte[1024];
	        byte[]      sendBuffer = new byte[1024];
			string[]    arrLine = new string[96];
			Hashtable   htHeader = new Hashtable();
			
			string      stNetwork        = stProperties.stNetwork;
			string      stResource       = stProperties.stResource;
			string      stRemote         = stProperties.stRemote;
			string      stSchema         = stProperties.stSchema;
			string      stLoadMode       = stProperties.stLoadMode;

			Logger.log(LogLevel.DEBUG, "Remote Version: " + strVersion); // identityServer change

			try
			{
				if (dt == null)
				{
					dt = new DataTable();
				}

				iRet                        = oSchema.ReadSchema(stSchema, stLoadMode, htStagingIndex, htMetaIndex);
				strAccountName              = oSchema.strAccountName;
				strActive                   = oSchema.strActive;
				strDisplayName              = oSchema.strDisplayName;
				strJoin                     = oSchema.strJoin;
				alNoSync                    = oSchema.alNoSync;
				htUniqueAttributes          = oSchema.htUniqueAttributes;

				Logger.log(LogLevel.DEBUG, "Remote Extract Schema length= " + iRet + " of " + stSchema); // identityServer change

				// Initialize the DataTable using the column names in htMetaIndex
				Adapters.InitializeMeta(dt, htMetaIndex);
			}
			catch (Exception ex)
			{
				Logger.log(LogLevel.ERROR, "Error: Remote Extract " + ex.Message);
				Logger.log(LogLevel.TRACE, ex.StackTrace);
	   	  		return 0;
			}

			try
			{
				string[]      strParts = stResource.Split(':');
				string        strServer = strParts[0];       // remote network name:port
				string        strPort = strParts[1];
				int           iPort = int.Parse(strPort);

				if (clientSocket.Connected == true)
				{
					Logger.log(LogLevel.DEBUG, "Remote Extract Server is connected"); // identityServer change
				}
				else
				{
					IPHostEntry Serverhost = Dns.GetHostEntry(strServer);
					strServer = Serverhost.AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
			        	
			        Logger.log(LogLevel.DEBUG, "Remote Extract connecting to " + strServer); // identityServer change
					IPEndPoint ipeRem   = new IPEndPoint(IPAddress.Parse(strServer), iPort);                               // remote endpoint is the server
					IPEndPoint ipeLocal = new IPEndPoint(IPAddress.Parse(stNetwork),iPort);                         // local endpoint is the CALLABEX
					
					clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					clientSocket.Bind(ipeLocal);		//local
					clientSocket.Connect(ipeRem);		//remote
				}
				Logger.log(LogLevel.TRACE, "Remote Extract Connection state client remote endpoint " + clientSocket.RemoteEndPoint);
				Logger.log(LogLevel.TRACE, "Remote Extract Connection state server local endpoint " + clientSocket.LocalEndPoint);

				// Extract request to the server to give us
				Adapters.Transmit(clientSocket, "extract");
				string strLine = Adapters.Receive(clientSocket);

				if (strLine.Equals("OK extract"))
				{
					Logger.log(LogLevel.DEBUG, "Remote expected OK extract, received " + strLine); // identityServer change
				}
				else
				{
					Logger.log(LogLevel.ERROR, "Error: Remote expected OK extract, received " + strLine);
					Adapters.Transmit(clientSocket, "extract");
					strLine = Adapters.Receive(clientSocket);
					if (strLine.Equals("OK extract"))
					{
						Logger.log(LogLevel.DEBUG, "Remote expected OK extract, received " + strLine); // identityServer change
					}
					else
					{
						Logger.log(LogLevel.ERROR, "Error: Remote expected OK extract, received " + strLine);
						return 0;
					}
				}

				// Request the extract of this particular resource
				Adapters.Transmit(clientSocket, stRemote);
				strLine = Adapters.Receive(clientSocket);

				if (strLine.Equals("OK " + stRemote))
				{
					Logger.log(LogLevel.DEBUG, "Remote Remote expected OK " + stRemote + ", received " + strLine); // identityServer change
				}
				else
				{
					Logger.log(LogLevel.ERROR, "Error: Remote expected OK, received " + strLine);
					return 0;
				}

				// Request the header
				Adapters.Transmit(clientSocket, "header");
				strLine = Adapters.Receive(clientSocket);
				arrLine = Adapters.SplitLine(strLine, strDelimiter);
				Logger.log(LogLevel.DEBUG, "Remote Extract using delim = " + strDelimiter + " number columns found = " + arrLine.Length); // identityServer change

				// Fill the Column Header lookup table
				for (int i = 0; i < arrLine.Length; i++)
				{
					htHeader.Add(arrLine[i], i);
					Logger.log(LogLevel.DATA, "Remote Extract column name " + arrLine[i] + " = " + i); // identityServer change
				}

				// Check that all attributes in configuration file are in the Header
				foreach (DictionaryEntry oDE in htStagingIndex)
				{
					string strAttribute = oDE.Key.ToString();
					Logger.log(LogLevel.TRACE, "identityServer Remote Search attributes in header " + oDE.Key.ToString()); // identityServer change

					if (strAttribute != "" && !htHeader.ContainsKey(strAttribute))
					{
						Logger.log(LogLevel.ERROR, "Error: identityServer Remote Extract. Attribute name \"" + strAttribute + "\" not in header of " + strLine);
						throw new CustomException("Remote Extract");
					}
				}

				Adapters.Transmit(clientSocket, "data");
				bool bMore = true;

				// Process each line of CALLABEX file in DataTable
				while (bMore)
				{
					strLine = Adapters.Receive(clientSocket);
					if (strLine.Equals("eof"))
					{
						Logger.log(LogLevel.TRACE, "Remote Extract end of data");
						bMore = false;
					}
					else
					{
						arrLine = Adapters.SplitLine(strLine.Substring("Record ".Length), strDelimiter);
						DataRow dr = null;
						dr = dt.NewRow();
						if (ExtractAttribute(stProperties, htHeader, arrLine, dr, htUniqueValues))
						{
							dt.Rows.Add(dr);
							iLines++;
						}
						Adapters.Transmit(clientSocket, "ok");
						Logger.log(LogLevel.DEBUG, "Remote send ok - next");
					}
				}
				Logger.log(LogLevel.DEBUG, "Remote Extract Connected = " + clientSocket.Connected.ToString());               // identityServer change
			} // End try to connect
			catch (Exception ex)
			{
				Logger.log(LogLevel.ERROR, "Error: identityServer Remote Extract " + ex.Message);
				Logger.log(LogLevel.TRACE, ex.StackTrace);
	   	  		return 0;
			}

			return iLines;
	    }

		public void ReleaseSocket()
		{
			// Release socket
    		clientSocket.Send(Encoding.UTF8.GetBytes("bye"));
 			Logger.log(LogLevel.DEBUG, "Remote Extract Sent bye");								              // identityServer change

	   		byte[] recBuffer = new byte[1024];
	        int iRet = clientSocket.Receive(recBuffer, 256, SocketFlags.None);

	        string strReply = Encoding.UTF8.GetString(recBuffer, 0, iRet);
			Logger.log(LogLevel.DEBUG, "Server " + strReply);                                              // identityServer change
  			clientSocket.Shutdown(SocketShutdown.Both);
  			clientSocket.Disconnect(true);
  			clientSocket.Close();		  		
		}
		
		// Evaluate one line from CALLABEX file and move it into the DataRow object
		private bool ExtractAttribute(AdapterPropertyValues stProperties, Hashtable htHeader, string[] arrLine, DataRow dr, Hashtable htUniqueValues)
	    {
			string      strColname = "";
			string	    strName;
			string	    strColIndex;
			string		strIndex;
			string		strValue;
			
			// These local variables are assigned to the values in stProperties for readability
			string		stName 				= stProperties.stName;
			string		stFilterAttribute	= stProperties.stFilterAttribute;
			string		stFilterValue		= stProperties.stFilterValue;
			string		stExtractMode		= stProperties.stExtractMode;

			// Return bool
			bool bOK = true;
			
			// Place CALLABEX file values into DataRow dr using column definitions in htMetaIndex
			try 
			{
				// Obtain the display name of this account                       // identityServer change
				int iColDisplayName = int.Parse(htHeader[htMetaIndex[strDisplayName]].ToString());               // identityServer change
			        strColname = arrLine[iColDisplayName];                                                           // identityServer change
                    Logger.log(LogLevel.DATA,"Remote ExtractAttribute " + strColname);                             // identityServer change

				// Iterate through meta index. Fill each table column with values from the file.
				
				foreach(DictionaryEntry dictMeta in htMetaIndex)
				{
					strName		= dictMeta.Key.ToString();
					strColIndex= htMetaIndex[strName].ToString();
					strValue	= "";               
				
					// Hashtable names with a null index value are assigned locally
					if (strColIndex == "")
					{
						if (strName.Equals("resource", StringComparison.OrdinalIgnoreCase))
						{
							strValue = stName;
						}
					}
					else
					{
						// Find the column index of the column header name from the metatable configuration
						// colheader=attribute
						// display name=cn
						try
						{
							strIndex = htHeader[strColIndex].ToString();
						}
						catch (Exception ex)
						{
							Logger.log(LogLevel.ERROR,"Error: Remote ExtractAttribute no such column header " + strColIndex);
							Logger.log(LogLevel.DATA,ex.StackTrace); // identityServer change
							throw new CustomException("Remote ExtractAttribute");
						}

						// metafile.ini contains the file header names to attribute name mappings.
						// The column header name in the mapping must match the file header name

						int iCol = int.Parse(strIndex);
						
						// Test for index out of bounds caused by counting the columns
						// incorrectly for a file with some odd delimiter in it.
						if ((iCol >= 0) && (iCol < arrLine.Length))
						{
							strValue = arrLine[iCol].Trim();
						}
						else
						{
							// column value out of range problems. And result in lost characters
							Logger.log(LogLevel.ERROR, "Error: Remote ExtractAttribute no such column " + iCol + " for " + strIndex);
							throw new CustomException("Remote ExtractAttribute");
						}
					}

					strValue = Transforms.Transform(oSchema.htEvaluate, strName, strValue, htLookupValues, Transaction.delimList[0]);

					// Put the attribute name and file value in the DataRow
					dr[strName] = strValue;
				}
				Transforms.Concatenate(oSchema.liConcat, oSchema.htConcat, dr);
				Transforms.CheckUniqueAttributes(htUniqueValues, oSchema.htUniqueAttributes, dr);

			    bOK = Adapters.ExtractFilter(stProperties, dr);

				if (bOK)
				{
			    	if (strColname.Length > 0)
			    	{
						Logger.log(LogLevel.DUMP, "Remote ExtractAttribute Added " + strColname + "\n");
					}
					else // This should not happen
					{
						Logger.log(LogLevel.ERROR, "Error: Remote ExtractAttribute display name = " + htMetaIndex[strDisplayName] + " is blank");
						throw new CustomException("Remote ExtractAttribute");
					}
				}
				else
				{
			    	Logger.log(LogLevel.DUMP, "Remote ExtractAttribute Skipped ...... " + strColname + "\n");
			    }
	    	}
			catch (Exception ex)
			{
	    		Logger.log(LogLevel.ERROR,"Error: Remote ExtractAttribute " + ex.Message);
	    		Logger.log(LogLevel.DATA,ex.StackTrace); // identityServer change
				throw new CustomException("Remote ExtractAttribute");
			} 

 			try
			{
				Transforms.Concatenate(oSchema.liConcat, oSchema.htConcat, dr);
			    bOK = Adapters.ExtractFilter(stProperties, dr);

			    if (bOK == true)
			 	{
					// Test that the display name is not blank
					Logger.log(LogLevel.DUMP, "Remote ExtractAttribute Added " + strColname + "\n");
					if (strColname.Length == 0)
					{
						Logger.log(LogLevel.DUMP, "Error: Remote ExtractAttribute display name = " + htMetaIndex[strDisplayName] + " is blank");
					}
				}
				else 
				{
			    	Logger.log(LogLevel.DUMP, "Remote ExtractAttribute Skipped ...... " + strColname + "\n");
			    }
	    	}
			catch (Exception ex)
			{
	    			Logger.log(LogLevel.ERROR, "Error: Remote ExtractAttribute line " + strColname);
	    			Logger.log(LogLevel.ERROR, "Error: Remote ExtractAttribute " + ex.Message);
					throw new CustomException("Remote ExtractAttribute");
			} 

			return bOK;
		}

		internal bool WriteDot(System.IAsyncResult ar)                               // identityServer change
		{
			int iCount = 0;
			while (!ar.IsCompleted)
			{
				if (iCount++ > 20)                                                       // identityServer change
				{
					Logger.log(LogLevel.ERROR, "Remote Extract Timed out.");             // identityServer change
					return false;
	            }
				Thread.Sleep(100);
			}
			return true;
		}

		public bool ReturnStatus(byte[] recBuffer, int iRet)
		{
			string strReply = Encoding.UTF8.GetString(recBuffer, 0, iRet);
			Logger.log(LogLevel.DEBUG, "Remote Returned status " + strReply);                                           // identityServer change
			 
	        if (strReply.Substring(0, 2).Equals("OK")) 
			{
				return true;
	        }
			else
			{
				Logger.log(LogLevel.ERROR, strReply);
				return false;
			}
		}
		
		public int Extract2(string sName, string sResource, string sClient, string sServer, string strPort, DataTable dt)
	    {
	        int         iLines = 0;
	        int         iRet;
	        int         iCount;
			string      line;
			string      strDelimiter = ",";
			byte[]      recBuffer = new byte[256];
	        byte[]      sendBuffer = new byte[1024];
			string[]    arrLine = new string[96];
			Socket      srvSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			Socket      cliSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			Socket      datSock = null;
			
			try
			{
				IPHostEntry loHost = Dns.GetHostEntry(sClient);
		        line = sClient;

				int iPort = int.Parse(strPort);
				IPEndPoint ipeRem = new IPEndPoint(IPAddress.Parse(sServer), iPort);               // remote endpoint is the server

				IPHostEntry srHost = Dns.GetHostEntry(sServer);
		        line = sServer;

				IPEndPoint ipeLocal = new IPEndPoint(IPAddress.Parse(sClient), iPort);         // local endpoint is CALLABEX
				cliSocket.Close();
				cliSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

				cliSocket.Connect(ipeRem);
				Console.WriteLine("Connection state client remote endpoint " + cliSocket.RemoteEndPoint);

				srvSocket.Bind(ipeLocal);
				srvSocket.Listen(1);
				Console.WriteLine("Connection state Remote local endpoint " + srvSocket.LocalEndPoint);

				// send load request to the server to locate and connect to our resource
				iRet = cliSocket.Send(Encoding.UTF8.GetBytes("load"));
				Console.WriteLine("Sent load");

				datSock = srvSocket.Accept();
				iCount = datSock.Receive(recBuffer, 256, SocketFlags.None);
				if(!ReturnStatus(recBuffer, iCount))
				{
					cliSocket.Shutdown(SocketShutdown.Both);
          			return -1;
				}

				// sResource sent to server to be connect to the resource
				iRet = cliSocket.Send(Encoding.UTF8.GetBytes(sResource));
				Console.WriteLine("Sent " + sResource);
				Logger.log(LogLevel.DEBUG,"loading " + sResource); // identityServer change

				iCount = datSock.Receive(recBuffer, 256, SocketFlags.None);
				line = Encoding.UTF8.GetString(recBuffer, 0, iCount);

				if (!ReturnStatus(recBuffer, iCount))
				{
					cliSocket.Shutdown(SocketShutdown.Both);
          			return -1;
				}

				// Server may tell us our load failed and we will bail out gracefully
				iRet = cliSocket.Send(Encoding.UTF8.GetBytes("ok ready for header"));
				Console.WriteLine("Sent ok ready for header");

				// Obtain the comma separated list of column headers for the server
				line = Adapters.Receive(datSock);
				Console.WriteLine("Received Header " + line);        // tell the server we got this and we are ready for the type of each column

				arrLine = Transforms.SplitQuotedString(line, strDelimiter);                     // Split and trim the string containing the column names

	        	IEnumerator enumDatum=arrLine.GetEnumerator();
	        	int iCol = 0;
	        	while (enumDatum.MoveNext())
	        	{
	        		dt.Columns.Add(enumDatum.Current.ToString());
					iCol++;
				}

				Logger.log(LogLevel.DEBUG, "Header " + line + " Number of headers " + iCol); // identityServer change
				Console.WriteLine("Sent ok ready for data");
				iRet = cliSocket.Send(Encoding.UTF8.GetBytes("ok ready for data"));

				while(true)
				{
					line = Adapters.Receive(datSock);
					Logger.log(LogLevel.DEBUG,line); // identityServer change

					if (line.Equals("end"))
					{
						Console.WriteLine("end");
						break;
					}

					arrLine = Transforms.SplitQuotedString(line, strDelimiter);
					Console.Write(".");
					dt.Rows.Add(arrLine);
					iLines++;
					
					iRet = cliSocket.Send(Encoding.UTF8.GetBytes("ok data ready for next"));
				}
				cliSocket.Shutdown(SocketShutdown.Both);
				Console.WriteLine("Connected " + cliSocket.Connected.ToString());
				Logger.log(LogLevel.ERROR,sResource + "  " + iLines + " Accounts Loaded"); // identityServer change
			} // End try to load the data
			catch (Exception ex)
			{
				Console.WriteLine("Error: ClientSocket Load " + ex.Message);
				Logger.log(LogLevel.ERROR,"Error: ClientSocket Load " + ex.Message);
				Logger.log(LogLevel.ERROR,"Error: ClientSocket Load " + ex.StackTrace); // identityServer change
	   	  		return 0;
			}
			finally
			{
				if (datSock != null)
				{
					datSock.Close();
				}
				cliSocket.Close();
				srvSocket.Close();
			}

			return iLines;
	    }

///*
// *=============================================# Load #=================================
// */
		public  ArrayList Load(AdapterPropertyValues stProperties, ArrayList aAction, string sAction, CALLABEXMessage oMess, string sManagerMailAttribute)                // identityServer change
		{
	        int         iRet;
			int         iCount;
			int         iSendErrorCount = 0;                                  // identityServer change
			ArrayList   alError = new ArrayList();
			String      sEmailToken = "Email:";
			String      sLogToken = "Log:";
			byte[]      recBuffer = new byte[1024];
	        byte[]      sendBuffer = new byte[1024];
			
			string      stNetwork        = stProperties.stNetwork;
			string      stResource       = stProperties.stResource;
			string      stRemote         = stProperties.stRemote;
			string      stSchema         = stProperties.stSchema;

			iRet = oSchema.ReadSchema(stSchema, "", htStagingIndex, htMetaIndex);
			if (iRet < 0)
			{
				throw new CustomException("Remote Load");
			}
			strActive = oSchema.strActive;
			
			try
			{
				string[] strParts        = stResource.Split(':');
				string   strServer       = strParts[0]; // remote network name:port
				string   strPort         = strParts[1];
				int      iPort           = int.Parse(strPort);

				if (clientSocket.Connected == true)
				{
					Logger.log(LogLevel.DEBUG, "Remote Load Server is connected"); // identityServer change
				}
				else
				{
					IPHostEntry Serverhost = Dns.GetHostEntry(strServer);
					strServer = Serverhost.AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
			        	
			        	Logger.log(LogLevel.DEBUG, "Remote Load connecting to " + strServer); // identityServer change
					IPEndPoint ipeRem = new IPEndPoint(IPAddress.Parse(strServer), iPort);          // remote server
					IPEndPoint ipeLocal = new IPEndPoint(IPAddress.Parse(stNetwork),iPort);    // local CALLABEX
					
					clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					clientSocket.Bind(ipeLocal);		//local
					clientSocket.Connect(ipeRem);		//remote
				}
				Logger.log(LogLevel.TRACE, "Remote Load Connection state client remote endpoint " + clientSocket.RemoteEndPoint);
				Logger.log(LogLevel.TRACE, "Remote Load Connection state server local endpoint " + clientSocket.LocalEndPoint);

				// send load request to the server to locate and connect to our resource
				iRet = clientSocket.Send(Encoding.UTF8.GetBytes("load " + sAction));
				Logger.log(LogLevel.DEBUG, "Remote Load Sent load");                            // identityServer change

				iCount = clientSocket.Receive(recBuffer, 256, SocketFlags.None);
				string strLine = Encoding.UTF8.GetString(recBuffer, 0, iCount);
				if (strLine.Equals("OK load"))
				{
					Logger.log(LogLevel.DEBUG, "Remote expected OK load, received " + strLine); // identityServer change
				
					// Loop through all of the account/actions.
					// we are calling Transaction.SetResource because we are sending a string

					for (int i = 0; i < aAction.Count; i++)
					{
						string Action = Transaction.SetResource(aAction[i].ToString(), stProperties.stRemote);
						iRet = clientSocket.Send(Encoding.UTF8.GetBytes(Action));
						Logger.log(LogLevel.DEBUG, "Remote Load Sent " + Action); // identityServer change

						iCount = clientSocket.Receive(recBuffer, 256, SocketFlags.None);
						strLine = Encoding.UTF8.GetString(recBuffer, 0, iCount);
						if (strLine.Equals("OK load"))
						{
							Logger.log(LogLevel.DEBUG, "Remote expected OK load, received " + strLine); // identityServer change
						}
						else
						{
							Logger.log(LogLevel.ERROR, "Error: Remote expected OK load, received " + strLine);
							alError.Add("Error: Remote expected OK load, received " + strLine);
							return alError;
						}
					}
				
					iRet = clientSocket.Send(Encoding.UTF8.GetBytes("eof"));
					Logger.log(LogLevel.DEBUG, "Remote Load Sent eof");                                 // identityServer change

					// Remote Extract will respond : "OK eof"
					iCount = clientSocket.Receive(recBuffer, 256, SocketFlags.None);
					strLine = Encoding.UTF8.GetString(recBuffer, 0, iCount);
					if (strLine.Equals("OK eof"))
					{
						Logger.log(LogLevel.DEBUG, "Remote expected OK eof, received " + strLine); // identityServer change
					}
					else
					{
						Logger.log(LogLevel.ERROR, "Error: Remote expected OK eof received " + strLine);
						alError.Add("Error: Remote expected OK eof received " + strLine);
						return alError;
					}
				
					// After the OK eof we get results.
					// get results as long as we are not eof
					String sHead = "";
					bool   bData = true;
					bool   bFirst = true;
					String sBody = "";
					String sLog = "";

					// we repeatedly send the result command until we get the eof signal. While bData is true we are 
					// receiving BODY LOG or some other error strings that need to be appended to the result, or printed if they are error.
					// once we receive the final eof signal the bData becomes false and we can send a message if necessary. And stop.

					Logger.log(LogLevel.DEBUG, "identityServer Server sent result");                    // identityServer change
					iRet = clientSocket.Send(Encoding.UTF8.GetBytes("result"));
					while (bData)
					{
						iCount = clientSocket.Receive(recBuffer, recBuffer.Length, SocketFlags.None);
						strLine = Encoding.UTF8.GetString(recBuffer, 0, iCount);

						// if EOF then break out of the loop

						if (strLine.Equals("eof"))                                                      // identityServer change
						{
							bData = false;                                                             // identityServer change

							if(sBody.Length > 0)
							{
								// Manager must populate with email attribute
								string stMessageTo = Transaction.GetValueFromAction(aAction[iSendErrorCount].ToString(), sManagerMailAttribute);
								if (stMessageTo.Length == 0) // set default when Manager attribute is blank
								{
									stMessageTo = oMess.strDefaultRecipients;
								}
								
								Logger.log(LogLevel.DEBUG, "Message To:" + stMessageTo);            // identityServer change
								Logger.log(LogLevel.DEBUG, "Message Subject " + sHead);              // identityServer change
								Logger.log(LogLevel.DEBUG, "---------------------------------------------------------");
								Logger.log(LogLevel.DEBUG, sLog);                                   // identityServer change
								Logger.log(LogLevel.DEBUG, "---------------------------------------------------------");
								oMess.SendMess(sHead, sBody, stMessageTo);
								iSendErrorCount++;
								sBody = "";
							}
						} // End strLine.Equals("eof") detected
						else
						{
							if (strLine.StartsWith(sEmailToken))                                    // identityServer change
							{
								if (bFirst == true)                                                  // identityServer change
								{
									sHead = strLine.Substring(sEmailToken.Length);                     // identityServer Change - was Head
									bFirst = false;                                                    // identityServer change
								}
								else
								{
									sBody = sBody + strLine.Substring(sEmailToken.Length) + "\n";      // identityServer Changed Body
								} 
							}
							else if (strLine.StartsWith(sLogToken))                                 // identityServer change
							{
								sLog = sLog + strLine.Substring(sLogToken.Length) + "\n";             // identityServer was Log
							}
							else
							{
								Logger.log(LogLevel.ERROR, strLine); // identityServer change
								alError.Add(strLine);
								Transaction.Audit(strLine);                                         // identityServer change
							}
							iRet = clientSocket.Send(Encoding.UTF8.GetBytes("result"));
						}
					} // End while(bData) - repeatedly sends "result" is expected by the XAgent to get response
				} // End if(strLine.Equals("OK load"))
				else
				{
					Logger.log(LogLevel.ERROR, "Error: Remote expected OK load received " + strLine);
					alError.Add("Error: Remote expected OK load received " + strLine);
					return alError;
				}
			} // End try
			catch (Exception ex)
			{
				Logger.log(LogLevel.ERROR, "Error: Remote Load " + ex.Message);
				alError.Add("Error: Remote Load " + ex.Message);
				Logger.log(LogLevel.TRACE, ex.StackTrace);  // identityServer change
	   	  		return alError;
			}
			return alError;
	    }


/*
 *============================================== Connect ==================================
 */
		public void Connect(IAsyncResult asyncConnect)
		{
			try
			{
				Socket cSocket = (Socket)asyncConnect.AsyncState;                     // get state from proxy parameter

				cSocket.EndConnect(asyncConnect);                                     // tell the system the connection is finished

				if (!cSocket.Connected)
				{
					Console.WriteLine("Remote Connect status is not connected.");
					return;
				}
				Console.WriteLine("Remote Connect status is connected.");

				byte[] soBuf = Encoding.ASCII.GetBytes("Hello");
				IAsyncResult asyncSend = cSocket.BeginSend(soBuf, 0, soBuf.Length, SocketFlags.None, new AsyncCallback(SendCallback), cSocket);
				Console.Write("Sending data.");

				WriteDot(asyncSend);
			}
			catch (Exception ex)
			{
				Console.WriteLine("Error: Remote " + ex.Message);
			}
		}

/*
 *============================================== SendCallback ==================================
 */
		public void SendCallback(IAsyncResult asyncSend)
		{
			Socket cSocket = (Socket)asyncSend.AsyncState;

			int iCount = cSocket.EndSend(asyncSend);                          // tell the system the send is finished
			Console.WriteLine(".{0} bytes sent.", iCount.ToString());

			StateObject oSO = new StateObject(16, cSocket);                 // prepare to receive response from remote

			IAsyncResult asyncReceive = cSocket.BeginReceive(oSO.sBuffer, 0, oSO.sBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveCallback), oSO);

			Console.Write("Receiving response.");
			WriteDot(asyncReceive);
		}

/*
 *============================================== ReceiveCallback ==================================
 */
		public void ReceiveCallback(IAsyncResult asyncReceive)
		{
			StateObject oSO = (StateObject)asyncReceive.AsyncState;               // get the state object from the proxy

			int iCount = oSO.sSocket.EndReceive(asyncReceive);                    // tell the system the receive is finished
			Console.WriteLine(".{0} bytes received: {1}{2}{2}Shutting down.", iCount.ToString(), Encoding.ASCII.GetString(oSO.sBuffer), Environment.NewLine);

			oSO.sSocket.Shutdown(SocketShutdown.Both);                            // stop all transactions on this socket
			oSO.sSocket.Close();                                                  // free all resources for this socket
		}

/*
 *============================================== StateObject ==================================
 */
		private class StateObject
		{
			internal byte[] sBuffer;
			internal Socket sSocket;

			internal StateObject(int size, Socket sock)
			{
				sBuffer = new byte[size];
				sSocket = sock;
			}
		}

		[Serializable]
		private class CustomException : Exception
		{
			public CustomException(string message) : base(message) { }
		}



/*
 *======================================== PropertyInit ========================================
 */
		public AdapterPropertyValues PropertyInit()
		{
			AdapterPropertyValues  stProperties = new AdapterPropertyValues();
			stProperties = Adapters.PropertyInit(stProperties);

			stProperties.stExtractMode     = "single";
            stProperties.stFilterValueDelim = ":";
			stProperties.stNetwork         = "";
								
			//Set the default local network address
			string strHostname = Dns.GetHostName();
			IPHostEntry Localhost = Dns.GetHostEntry(strHostname);
			IPAddress ipAddress = Adapters.GetHostAddress(Localhost);
	       	if (ipAddress != null)
	       	{
		       	Logger.log(LogLevel.DEBUG, "Remote PropertyInit Resolved ip of " + strHostname + " as " + ipAddress.ToString()); // identityServer change
				stProperties.stNetwork = ipAddress.ToString();
			}

			stProperties.stPasswordTemplate= "CvcnCvcc";
			stProperties.stRemote          = "";
			
			return  stProperties;
		}

/*
  *======================================== PropertyLoad ========================================
  */
		public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter, AdapterPropertyValues stProperties, int iProperty)
		{
			return Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
		}
	}
}
