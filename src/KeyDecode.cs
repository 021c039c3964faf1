using System;
using System.Text;
using log4net;
using dradaria.agent.framework;

namespace dradaria.agent
{
    public class KeyDecode
    {
        /// <summary>
        /// Decode the EndPoint.
        /// </summary>
        /// <param name="endPoint">EndPoint</param>
        /// <returns></returns>
        static private EndPoint DecodeEndPoint(string endPoint)
        {
            EndPoint retVal = null;

            if (!string.IsNullOrEmpty(endPoint))
            {
                // Split the endpoint into protocol (http or https) and endpoint address.
                string[] endPointSegments = endPoint.Split(new string[] { "://" }, StringSplitOptions.RemoveEmptyEntries);

                // After spliting the endpoint, there are only two cases,
                // the length should be either one or two.
                // One means the endpoint string only contains address part,
                // while, two means the endpoint string contains both protocol as well as the endpoint address
                if (endPointSegments.Length <= 2)
                {
                    string endPointProtocol = null;
                    string endPointAddress = null;
                    string endPointIP = null;
                    string endPointPort = null;

                    if (endPointSegments.Length == 1)
                    {
                        // The endpoint description only contains endpoint address.
                        endPointProtocol = "http";
                        endPointAddress = endPointSegments[0].Trim();
                    }
                    else if(endPointSegments.Length == 2)
                    {
                        // Endpoint description contains both the endpoint protocol and endpoint address.
                        endPointProtocol = endPointSegments[0].Trim();
                        endPointAddress = endPointSegments[1].Trim();
                    }

                    if (string.Compare(endPointProtocol, "http", true) == 0 || string.Compare(endPointProtocol, "https", true) == 0)
                    {
                        // Find the address and port from the endpoint IP (address part).
                        if (endPointAddress.IndexOf(':') != -1)
                        {
                            // Endpoint address contains the endpoint port.
                            endPointIP = endPointAddress.Substring(0, endPointAddress.IndexOf(':'));
                            endPointPort = endPointAddress.Substring(endPointAddress.IndexOf(':') + 1);

                            // Verify whether port is valid number.  Copy to retVal if valid.
                            bool validPort = false;
                            try
                            {
                                Convert.ToUInt32(endPointPort);
                                validPort = true;
                            }
                            catch {}

                            if (validPort)
                            {
                                retVal = new EndPoint();
                                retVal.IPAddress = endPointIP;
                                retVal.Port = endPointPort;
                                retVal.Protocol = endPointProtocol;
                            }
                        }
                        else
                        {
                            // The endpoint address only contains ip address.  Will use default port.
                            endPointIP = endPointAddress;
                            if (string.Compare(endPointProtocol, "http", true) == 0)
                                endPointPort = "80"; // Default HTTP port.
                            else
                                endPointPort = "443"; // Default HTTPS port.

                            retVal = new EndPoint();
                            retVal.IPAddress = endPointIP;
                            retVal.Port = endPointPort;
                            retVal.Protocol = endPointProtocol;
                        }
                    }
                }
            }

            return retVal;
        }

     
        /// <summary>
        /// Activation Key: Base64 of "endpoint list|appliance id|appliance type"
        /// </summary>
        /// <param name="activationKey">String</param>
        static public void Decode(string activationKey)
        {
            string decodedString = null;

            // Decoded the base 64 encoded string.
            try
            {
                decodedString = Encoding.ASCII.GetString(Convert.FromBase64String(activationKey));
            }
            catch (Exception e)
            {
                throw new Exception("Unable to decode activation key: " + activationKey);
            }

            if (string.IsNullOrEmpty(decodedString))
            {
                throw new Exception("Decoded activation key is empty.");
            }

            // The decoded string is: "endpoint list|appliance id|appliance type"
            // Split it.
            string[] tokens = decodedString.Split(new char[] { '|' });
            if (tokens.Length < 3 || tokens.Length > 4)
            {
                // Invalid activation key.
                throw new Exception("Invalid format of activation key: " + decodedString);
            }

            string epList = tokens[0].Trim();
            string appId = tokens[1].Trim();
            string applianceType = tokens[2].Trim();
            //some key contain only installer name, not checking instaler name

            // Only the agent appliance types 1, 8 and 9 are valid.
            if (string.IsNullOrEmpty(applianceType))
            {
                throw new Exception("No appliance type is defined in the activation key: " + decodedString);
            }
            if (applianceType != "1" && applianceType != "8" && applianceType != "9")
            {
                throw new Exception("Invalid appliance type  " + applianceType + " is defined in activation key " + decodedString);
            }

            if (string.IsNullOrEmpty(appId))
            {
                throw new Exception("No appliance id is defined in the activation key: " + decodedString);
            }
            try
            {
                int applianceID = Convert.ToInt32(appId);
                ApplianceConfig.Instance.ApplianceID = applianceID;
            }
            catch
            {
                throw new Exception("Invalid appliance id  " + appId + " defined in the activation key: " + decodedString);
            }

            if (string.IsNullOrEmpty(epList))
            {
                throw new Exception("No endpoint defined in the activation key: " + decodedString);
            }

            // Split the endpoint list into individual endpoint string.
            string[] endPoints = epList.Split(new char[] { ',' });

            if (endPoints.Length == 0)
            {
                throw new Exception("No endpoint defined in the activation key: " + decodedString);
            }

            if (endPoints.Length == 1)
            {
                // Only primary endpoint.
                EndPoint primaryEndPoint = DecodeEndPoint(endPoints[0]);
                if (primaryEndPoint == null)
                {
                    throw new Exception("Invalid endpoint " + endPoints[0] + " defined in activation key: " + decodedString);
                }

                ServerConfig.Instance.ServerIP = primaryEndPoint.IPAddress;
                ServerConfig.Instance.Protocol = primaryEndPoint.Protocol;
                ServerConfig.Instance.Port = int.Parse(primaryEndPoint.Port);

                // Set the backup endpoint address to primary endpoint.
                ServerConfig.Instance.BackupServerIP = primaryEndPoint.IPAddress;
            }
            else if(endPoints.Length >= 2)
            {
                // Primary endpoint stored in endPoints[0]
                EndPoint primaryEndPoint = DecodeEndPoint(endPoints[0]);
                if (primaryEndPoint == null)
                {
                    throw new Exception("Invalid endpoint " + endPoints[0] + " defined in the activation key: " + decodedString);
                }
                ServerConfig.Instance.ServerIP = primaryEndPoint.IPAddress;
                ServerConfig.Instance.Protocol = primaryEndPoint.Protocol;
                ServerConfig.Instance.Port = int.Parse(primaryEndPoint.Port);

                // Back up endpoints.
                ServerConfig.Instance.BackupServerIP = "";
                for (int i = 1; i < endPoints.Length; i++)
                {
                    EndPoint tempEndPoint = DecodeEndPoint(endPoints[i]);
                    if (tempEndPoint != null)
                    {
                        if (ServerConfig.Instance.BackupServerIP.Length > 0)
                        {
                            ServerConfig.Instance.BackupServerIP += ",";
                        }
                        ServerConfig.Instance.BackupServerIP += tempEndPoint.IPAddress;
                    }
                }

                if (ServerConfig.Instance.BackupServerIP.Length == 0)
                {
                    ServerConfig.Instance.BackupServerIP = primaryEndPoint.IPAddress;
                }
            }
        }
    }
}
