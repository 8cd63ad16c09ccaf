/*
 * Removes every saved pairing that belongs to one application name from the pairing library's
 * store. ClearStorage reads all pairings as one XML string and walks each Pairing element. It
 * deletes those whose AppName text equals the name given to the constructor and leaves other
 * applications' pairings in place. It returns true when there is nothing to do or every node was
 * processed, and false for an empty name or XML that fails to load or query.
 */
namespace DalriZoCore
{
    using System;
    using System.Xml;

    using AppsCommon.Logging;
    using Intel.ApplicationPairing;

    /// <summary>
    /// Storage wrapper used for a variety of storage funcitons
    /// </summary>
    public class StorageWrapper
    {
        /// <summary>
        /// Our application name used for storage queries
        /// </summary>
        private string storageAppName;

        /// <summary>
        /// Creates a new storage wrapper, appname used to restrict accessablity to 
        /// other app names
        /// </summary>
        /// <param name="appName">our app name</param>
        public StorageWrapper(string appName)
        {
            // The name is not checked here; ClearStorage refuses to run when it is null or empty.
            this.storageAppName = appName;
        }

        /// <summary>
        /// Clear this app names storage
        /// </summary>
        /// <returns>Returns a value indicating success or failure</returns>
        public bool ClearStorage()
        {
            if (string.IsNullOrEmpty(this.storageAppName))
            {
                Log.LogError("ClearStorage's appName was null, empty, or invalid");
                return false;
            }

            // ReadAllPairings returns the whole store as XML text; an empty result counts as
            // already clear.
            string pairingsXml = Storage.ReadAllPairings();
            if (string.IsNullOrEmpty(pairingsXml))
            {
                Log.LogInformation("Empty or no xml file found");
                return true;
            }

            XmlDocument doc = new XmlDocument();
            // With XmlResolver set to null, LoadXml does not fetch external DTDs or entities
            // referenced by the stored text.
            doc.XmlResolver = null;
            try
            {
                doc.LoadXml(pairingsXml);
            }
            catch (XmlException e)
            {
                Log.LogError(e, "Error loading WCStorage pairings xml data");
                return false;
            }

            // The path is relative to the document, so it matches only under a root element named
            // Usernames; pairings stored under any other root are not visited.
            XmlNodeList pairingNodes = doc.SelectNodes("Usernames/Username/Pairings/Pairing");
            if (pairingNodes == null)
            {
                Log.LogInformation("No pairing nodes found");
                return true;
            }

            // The node list comes from this parsed copy, so deleting pairings from the store does
            // not change the list being iterated.
            foreach (XmlNode node in pairingNodes)
            {
                Log.LogInformation("pairingnode: " + node.OuterXml);

                try
                {
                    var appNameNode = node.SelectSingleNode("AppName");
                    if (appNameNode == null)
                    {
                        Log.LogError("Node did not have a name associated");
                        continue;
                    }

                    string storageName = appNameNode.InnerText;
                    if (string.IsNullOrEmpty(storageName))
                    {
                        Log.LogError("Node appname was null");
                        continue;
                    }

                    // Equals is an ordinal, case-sensitive comparison: "MyApp" does not match a
                    // stored "myapp".
                    if (storageName.Equals(this.storageAppName))
                    {
                        var idNode = node.SelectSingleNode("PairingId");
                        if (idNode == null)
                        {
                            Log.LogError("Node did not have an id field");
                            continue;
                        }

                        var pairingId = node.SelectSingleNode("PairingId");
                        if (pairingId != null)
                        {
                            string id = pairingId.InnerText;
                            if (string.IsNullOrEmpty(id))
                            {
                                Log.LogError("Node pairingId was null");
                                continue;
                            }

                            Log.LogInformation("Deleting " + id);
                            // Each deletion reaches the store at once, so if a later node throws
                            // and false is returned, the earlier deletions remain.
                            Storage.DeletePairing(id);
                        }
                    }
                    else
                    {
                        Log.LogInformation("Node appName was {0}, only deleting {1}", storageName, this.storageAppName);
                    }
                }
                catch (XmlException e)
                {
                    // An XmlException on one node stops the whole loop with false, rather than
                    // skipping that node as the missing-field cases above do.
                    Log.LogError(e, "Error clearing a pairing from storage");
                    return false;
                }
            }

            return true;
        }
    }
}
