/*
 * Accepts TCP clients on loopback only, at the port given in the INI file next to the executable,
 * and serves each client on its own thread with a CRLF-terminated line protocol. All client
 * threads share one ConSxt, so a static mutex lets only one of the commands 01 to 03 run at a
 * time. Command 01 runs a terminal request, 97 echoes the rest of the line, 98 closes the
 * connection and 99 quits the application.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Util;

namespace SxtCon {
	class Server {
		private static Mutex mut = new Mutex();

		private TcpListener tcpListener;
		private Thread listenThread;
		public string ComTcp;
		private ConSxt Sxt = new ConSxt();
		private bool ThActive;

		public Server()	{
			// The INI path replaces the last three characters of the executable path, so
			// "SxtCon.exe" becomes "SxtCon.INI". The port defaults to 7790.
			string inif = System.Windows.Forms.Application.ExecutablePath.Substring(0,System.Windows.Forms.Application.ExecutablePath.Length-3)+"INI";
			ComTcp = Fnc.IniRead(inif, "Connect","Port","7790");
			
			ThActive = true;
			
			tcpListener = new TcpListener(IPAddress.Loopback, Fnc.ValI(ComTcp));
			listenThread = new Thread(new ThreadStart(ListenForClients));
			listenThread.Start();
		}

		public void Destroy(){
			if (Sxt != null) Sxt.Dispose();
			tcpListener.Stop();
			ThActive = false;			
		}

		private void ListenForClients()	{
			this.tcpListener.Start();

			while (ThActive) {
				//blocks until a client has connected to the server
				try {
					TcpClient client = this.tcpListener.AcceptTcpClient();
				
					//create a thread to handle communication 
					//with connected client
					Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
					clientThread.Start(client);
				} catch {
					return;
				}
			}
		}

		private void HandleClientComm(object client) {
			TcpClient tcpClient = (TcpClient)client;
			NetworkStream clientStream = tcpClient.GetStream();
			System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
			string sendStr = "";
			bool Gesp = false;

			byte[] message = encoder.GetBytes(Constants.EfcVer + "\r\n");
			clientStream.Write(message, 0, message.Length);
			clientStream.Flush();

			byte[] msg = new byte[4096];
			// der Decoder behält ein am Ende eines Blocks geteiltes Zeichen für den nächsten
			System.Text.Decoder decoder = encoder.GetDecoder();
			char[] chars = new char[encoder.GetMaxCharCount(msg.Length)];
			while (true) {
				int bytesRead = 0;

				try {
					//blocks until a client sends a message
					bytesRead = clientStream.Read(msg, 0, msg.Length);
				} catch {
					//a socket error has occured

					break;
				}

				if (bytesRead == 0) {
					//the client has disconnected from the server
					break;
				}
				sendStr += new string(chars, 0, decoder.GetChars(msg, 0, bytesRead, chars, 0));
				if (sendStr.EndsWith("\r\n")) {
					sendStr = sendStr.Substring(0, sendStr.Length - 2);
					// The mutex is owned by a thread, so Gesp records that this thread holds it
					// and must release it after the reply has been written.
					if (":01:02:03:".IndexOf(":"+sendStr.PadRight(2).Substring(0,2)+":") >= 0){
						mut.WaitOne();
						Gesp = true;
					}
					try {
						// The mutex check pads short lines, but a line shorter than two characters
						// makes this Substring throw, and the client gets an ER# line.
						if (sendStr.Substring(0,2) == "01") {
							Sxt.Transaction(sendStr.Substring(2,sendStr.Length-2));
							sendStr = Sxt.GetRes() + "@!@";
							// The reply is a header line of "OK" plus a nine-digit byte count,
							// followed by "OK", the packet, "@!@" and CRLF. The count adds 4 for
							// the second "OK" and the CRLF, so a 100-byte packet plus marker gives
							// the header "OK000000104".
							sendStr = "OK" + Fnc.StrI(4+System.Text.Encoding.UTF8.GetByteCount(sendStr),9)+"\r\nOK"+sendStr;
						}
						// After 01 the text starts with "OK", so none of these branches match.
						// Lines with any other prefix, 02 and 03 included, are sent back
						// unchanged.
						if (sendStr.Substring(0,2) == "97"){
							sendStr = sendStr.Substring(2);
						}
						else if (sendStr.Substring(0,2) == "98") {
							tcpClient.Close();
							sendStr = "";
						}
						else if (sendStr.Substring(0,2) == "99") {
							tcpClient.Close();
							System.Windows.Forms.Application.Exit();
							sendStr = "";
						}
					}
					catch (Exception ex) {
						// CRLFs in the error text become semicolons so the reply stays on one
						// line.
						sendStr = "ER#LZF;"+Util.Fnc.GetCompleteMessage(ex).Replace("\r\n",";");
					}
					try {
						if (sendStr != "") {
							message = encoder.GetBytes(sendStr+"\r\n");
							clientStream.Write(message, 0, message.Length);
							clientStream.Flush();
						}
					} catch {}
					sendStr = "";
					if (Gesp) {
						mut.ReleaseMutex();
						Gesp = false;
					}
				}
			}

			tcpClient.Close();
		}

		~Server(){
			mut.Dispose();
		}
	}
}
