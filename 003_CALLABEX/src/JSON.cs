/*
 * Reads records from a local JSON file or an HTTPS endpoint into a DataTable, and sends create and
 * update actions to a REST endpoint as JSON. For HTTPS, an access token is obtained first when
 * configured, either from a signed JWT built by BuildJWT or from an authentication request whose
 * headers and form fields come from comma-separated key:value and key=value pairs. Extract then
 * walks the text by character position. ExtractPreamble moves to the first record's '{', GetMember
 * copies and flattens each record (nested objects to dotted keys, arrays to delimited strings
 * through GetList and GetQuotedString), ExtractAttribute maps it into a row, and ExtractPostamble
 * moves to the next record. ExtractAttribute and GetMembers depend on the tables that ReadSchema
 * fills, and Extract must set the static delimList before any array is parsed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.Design;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Management.Automation;
using System.Security.Principal;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Management;
using System.Web;
using System.Net;
using System.Net.Security;
using System.Web.Script.Serialization;

namespace CALLABEX {
  /// <summary>
  /// Instance state is filled from the schema by ReadSchema inside Extract and Load.
  /// ExtractAttribute and GetMembers read htMetaIndex, htStagingIndex and oSchema, so one of those
  /// entry points must have run on the instance before either helper is used.
  /// </summary>
  public class JSON {
    public String strVersion = "1.4.11";
    /// <summary>
    /// Every failure path logs its detail first and then throws this type with only a short context
    /// text such as "JSON Extract", so the cause is found in the log rather than in the exception
    /// message.
    /// </summary>
    [Serializable]
    private class CustomException : System.Exception {
      public CustomException(String message) : base(message) { }
    }
    /// <summary>
    /// Lookup table handed to Transforms.Transform for each attribute value in ExtractAttribute;
    /// like the two tables below, its keys compare case-insensitively under the invariant culture.
    /// </summary>
    public Hashtable htLookupValues = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Maps each metaverse attribute name (key) to the JSON member it is read from (value), filled
    /// by ReadSchema; an empty value means the attribute has no source member. ExtractAttribute
    /// walks it to fill rows, and GetMembers uses it to turn action attributes into member names.
    /// </summary>
    public Hashtable htMetaIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Set of staging member names from the schema; ExtractAttribute leaves an attribute blank and
    /// logs an error when its mapped member is not in this set.
    /// </summary>
    public Hashtable htStagingIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Both lists are replaced by the schema's lists when Extract runs.
    /// </summary>
    public ArrayList alNoSync = new ArrayList();
    public ArrayList alDelta = new ArrayList();

    // 1.0.9 move strAccount, strDisplayName, and strJoin to schema
    public string strAccountName { get; set; } = "";
    public string strDisplayName { get; set; } = "";
    public string strJoin { get; set; } = "";
    /// <summary>
    /// Holds the parsed schema; ReadSchema fills its account, display-name, join, unique,
    /// evaluation and concatenation settings, which Extract, ExtractAttribute and Load read
    /// afterwards.
    /// </summary>
    public Schema oSchema = new Schema();

    // These are not context sensitive, write once in the Test/Extract/Add/Load routines
    public static string[] delimList = new string[1];

    /// <summary>
    /// Returns the number of rows added to dt; a null dt is replaced with a new table.
    /// htUniqueAttributes is overwritten with the schema's table, while htUniqueValues keeps
    /// collecting values through CheckUniqueAttributes. The HTTPS path has up to three steps: an
    /// optional JWT, an optional authentication request for a token, then the data request.
    /// </summary>
    public int Extract(AdapterPropertyValues stProperties, ref DataTable dt, ref Hashtable htUniqueValues, ref Hashtable htUniqueAttributes) {
      //
      // JSON Extract processes file and REST sources
      //   stProperties.stSchema contains the full path name of the schema file
      //   stProperties.stResource is either a file:// or an https:// resource
      //
      String strTokenResponse = "";
      String strNonce = "";
      int iStart = 0;
      int iCount = 0;
      if (dt == null) {
        dt = new DataTable();
      }
      // This must run before any parsing, because GetList, reached through GetMember, reads
      // delimList[0] when it meets an array.
      delimList[0] = stProperties.stDelimList;   // init at process start if stDelimList is filled

      // ReadSchema fills htStagingIndex and htMetaIndex in place; the assignments below copy the
      // schema's other results into this instance, where ExtractAttribute reads them.
      int iNumberOfAttributes = oSchema.ReadSchema(stProperties.stSchema, stProperties.stLoadMode, htStagingIndex, htMetaIndex);
      htUniqueAttributes = oSchema.htUniqueAttributes;
      strAccountName = oSchema.strAccountName;
      strDisplayName = oSchema.strDisplayName;
      strJoin = oSchema.strJoin;
      alNoSync = oSchema.alNoSync;
      alDelta = oSchema.alDelta;
      Logger.log(2, "JSON Version: " + strVersion);
      Logger.log(2, "JSON Extract Schema length= " + iNumberOfAttributes + " of " + stProperties.stSchema);
      // Runs after ReadSchema because it is given the freshly filled htMetaIndex, and before any
      // row is created with dt.NewRow.
      Adapters.InitializeMeta(dt, htMetaIndex);
      // A schema without a join property stops the extract before any data is read.
      if (strJoin.Equals("")) {
        Logger.log(1, "Error: JSON Schema " + stProperties.stSchema + " has no join property");
        throw new CustomException("JSON Extract");
      }

      String sJSONData = "";

      Stream responseStream = null;
      if (stProperties.stResource.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) {
        String strFile = stProperties.stResource.Substring(7);
        try {
          // *** Establish the request
          responseStream = File.OpenRead(strFile);
          StreamReader oReader = new StreamReader(responseStream);

          // *** Return the response
          sJSONData = oReader.ReadToEnd().ToString();
        } catch (Exception ex) {
          Logger.log(1, "Error: JSON Test Extract Read of " + strFile + " " + ex.Message);
          Logger.log(1, ex.StackTrace);
          throw new CustomException("JSON Extract");
        }
      } else if (stProperties.stResource.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
        try {
          // One nonce serves both the authentication data and the later signature text, so both
          // carry the same value.
          strNonce = Adapters.GetNonce();
          string strSigningValues = "";
          string strSigningData = "";
          WebClient webClient = new WebClient();
          NameValueCollection nvData = new NameValueCollection();
          NameValueCollection nvHeader = new NameValueCollection();
          string strJWT = "";

          // *** handle special case for bearer token via JWT
          CertificateTrust(stProperties.stCertificateTrust);
          // A non-empty JWTHeader builds a signed JWT first. The JWT is offered to the
          // authentication data as %JWT% and stays the access token unless an authentication
          // request replaces it.
          if (stProperties.stJWTHeader.Length > 0) {
            strJWT = BuildJWT(stProperties);
            strTokenResponse = strJWT;
          }
          // With an authentication URL, a token is fetched. The key:value items of
          // AuthenticationData become request headers and the key=value items become form data,
          // which is sent only when the request is a POST.
          if (stProperties.stAuthenticationURL.Length > 0) {
            if (stProperties.stAuthenticationData.Length > 0) {
              Logger.log(2, "JSON Extract AuthenticationData  " + stProperties.stAuthenticationData);
              string strAuthenticationData = BuildRequestData(stProperties.stAuthenticationData, strJWT, "", stProperties.stPasswd, strNonce, "", ref nvData, ref nvHeader);
              webClient.Headers.Add(nvHeader);
            }
            // The request type is compared ignoring case here; any value other than GET posts the
            // form data.
            if (stProperties.stAuthenticationRequestType.Equals("GET", StringComparison.OrdinalIgnoreCase)) {
              Logger.log(2, "JSON Extract GET " + stProperties.stAuthenticationURL);
              responseStream = webClient.OpenRead(stProperties.stAuthenticationURL);
              StreamReader oReader = new StreamReader(responseStream);
              sJSONData = oReader.ReadToEnd().ToString();
            } else {
              Logger.log(2, "JSON Extract POST " + stProperties.stAuthenticationURL);
              byte[] b = webClient.UploadValues(stProperties.stAuthenticationURL, "POST", nvData);
              sJSONData = System.Text.Encoding.UTF8.GetString(b);
            }
            iStart = 0;
            // GetMember flattens the response object from its first character, and a response that
            // does not start with '{' comes back unchanged. The result is then deserialized into
            // string pairs so that the token can be looked up by name.
            sJSONData = GetMember(sJSONData, "", ref iStart);

            JavaScriptSerializer jSerializer = new JavaScriptSerializer();
            Dictionary<string, string> oToken = jSerializer.Deserialize<Dictionary<string, string>>(sJSONData);
            // A token member name that is not found in the response ends the extract.
            if (!oToken.ContainsKey(stProperties.stAuthenticationTokenName)) {
              Logger.log(1, "Warning: JSON Extract Access Token " + stProperties.stAuthenticationTokenName + " not found in member");
              throw new CustomException("JSON Extract");
            }
            strTokenResponse = oToken[stProperties.stAuthenticationTokenName].ToString();
            webClient.Dispose();
          }
          Logger.log(2, "JSON Extract access token received");
          // *** handle save off refresh token
          if (stProperties.stAuthenticationRefreshTokenName.Length > 0) {
            JavaScriptSerializer jSerializer = new JavaScriptSerializer();
            Dictionary<string, string> oToken = jSerializer.Deserialize<Dictionary<string, string>>(sJSONData);
            if (!oToken.ContainsKey(stProperties.stAuthenticationRefreshTokenName)) {
              Logger.log(1, "Warning: JSON Extract Refresh Token " + stProperties.stAuthenticationRefreshTokenName + " not found in member");
              throw new CustomException("JSON Extract");
            }
            string strToken = oToken[stProperties.stAuthenticationRefreshTokenName].ToString();
            Logger.log(2, "JSON Extract refresh token written to " + stProperties.stPasswdFile);
            CALLABEXProperties.GetPasswd(stProperties.stPasswdFile, "", strToken);
          }
          nvHeader = null;
          // *** establish a new request with the access token
          webClient = new WebClient();
          nvHeader = new NameValueCollection();
          // When ExtractSignature is set, its placeholders are filled, a signing key is built from
          // ExtractSigningKey with the access token in place of %password% or %token%, and the
          // text is signed by SignHS1 with HMAC-SHA1.
          if (stProperties.stExtractSignature.Length > 0) {
            strSigningValues = stProperties.stExtractSignature.Replace("%nonce%", strNonce);
            // This still uses the configured password, because stProperties.stPasswd is replaced
            // by the signing key only a few lines below.
            strSigningValues = strSigningValues.Replace("%password%", stProperties.stPasswd);
            // the signing key may be built from the access token
            string strSigningKey = stProperties.stExtractSigningKey;
            strSigningKey = strSigningKey.Replace("%password%", strTokenResponse);
            strSigningKey = strSigningKey.Replace("%token%", strTokenResponse);
            // SignHS1 keys its HMAC with stProperties.stPasswd, so the signing key is placed
            // there. For example, a signing key of "secret&%token%" with token abc becomes
            // "secret&abc". From this point on, %password% in ExtractData also resolves to the
            // signing key.
            stProperties.stPasswd = strSigningKey;
            Logger.log(3, "JSON Extract Signing Text " + stProperties.stExtractSignature);
            Logger.log(3, "JSON Extract Signature    " + stProperties.stExtractSigningKey);
            strSigningData = SignHS1(stProperties, strSigningValues);
          } else {
            Logger.log(3, "JSON Extract Signing with contents of JSONPasswd property");
          }

          // ExtractData that is a JSON object is sent as the request body
          Logger.log(3, "JSON Extract:\n" + stProperties.stResource + "\n" + stProperties.stRequestType + "\n" + stProperties.stExtractData);
          // ExtractData that begins with '{' is sent whole as the body, with %password% filled in,
          // RequestType as the HTTP method and ASCII encoding both ways; any other ExtractData is
          // parsed into header and form pairs.
          if (stProperties.stExtractData.StartsWith("{")) {
            Logger.log(3, "JSON Extract json:\n" + stProperties.stResource + "\n" + stProperties.stRequestType + "\n" + stProperties.stExtractData);
            string strJSON = stProperties.stExtractData.Replace("%password%", stProperties.stPasswd);
            byte[] b = webClient.UploadData(stProperties.stResource, stProperties.stRequestType, System.Text.Encoding.ASCII.GetBytes(strJSON));
            sJSONData = System.Text.Encoding.ASCII.GetString(b);
          } else {
            // Here the access token fills %token% and the HMAC text fills %signature%. %JWT% gets
            // an empty string, because any JWT has already become strTokenResponse.
            string strRequestData = BuildRequestData(stProperties.stExtractData, "", strTokenResponse, stProperties.stPasswd, strNonce, strSigningData, ref nvData, ref nvHeader);
            Logger.log(2, "JSON Extract ExtractData Header  " + String.Join(" ", nvHeader.AllKeys));
            webClient.Headers.Add(nvHeader);
            // *** Establish the request
            if (stProperties.stRequestType.Equals("GET")) {
              Logger.log(2, "JSON Extract GET " + stProperties.stResource);
              responseStream = webClient.OpenRead(stProperties.stResource);
              StreamReader oReader = new StreamReader(responseStream);
              // *** Return the response
              sJSONData = oReader.ReadToEnd().ToString();
            } else {
              Logger.log(2, "JSON Extract POST " + stProperties.stResource);
              byte[] b = webClient.UploadValues(stProperties.stResource, "POST", nvData);
              sJSONData = System.Text.Encoding.UTF8.GetString(b);
            }
          }
        } catch (Exception ex) {
          // Any failure in the HTTPS steps is logged in full at level 2 and in summary at level 1,
          // then rethrown as a CustomException, so no response text is parsed.
          Logger.log(2, "Error: JSON Extract webclient " + ex.ToString());
          Logger.log(1, "Error: JSON Extract webclient " + ex.Message);
          throw new CustomException("JSON Extract");
        }
      } else {
        Logger.log(1, "Error: JSON Extract unknown resource type " + stProperties.stResource);
      }
      // level is a character position in sJSONData, not a nesting depth. ExtractPreamble leaves it
      // on the first record's '{' and GetMember leaves it on that record's closing '}'.
      // ExtractPostamble then moves it to the next '{' or past the end, which ends the loop.
      int level = 0;
      ExtractPreamble(sJSONData, stProperties, ref level);
      String strMember;
      DataRow dr;
      while (level < sJSONData.Length) {
        strMember = GetMember(sJSONData, "", ref level);
        Logger.log(5, "JSON Extract record\n" + strMember);
        dr = dt.NewRow();
        // A record that ExtractAttribute rejects, whether empty or excluded by the filter, is
        // neither added nor counted.
        if (ExtractAttribute(stProperties, strMember, ref dr, ref htUniqueValues)) {
          dt.Rows.Add(dr);
          iCount++;
        }
        ExtractPostamble(sJSONData, stProperties, ref level);
      }

      return iCount;
    }
    /// <summary>
    /// Splits sData on commas with SplitQuotedString and sorts each item by whichever of ':' or '='
    /// comes first: ':' makes a header and '=' makes a form field. With token abc,
    /// "Authorization:Bearer %token%,grant_type=client_credentials" adds the header Authorization =
    /// "Bearer abc" and the form field grant_type = client_credentials. Items containing neither
    /// character are ignored. Keys and values are trimmed when added, and the return value is all
    /// pairs joined with spaces.
    /// </summary>
    private static string BuildRequestData(string sData, string sJWT, string sToken, string stPasswd, string sNonce, string sSignature, ref NameValueCollection nvData, ref NameValueCollection nvHeader) {
      string sRequestData = "";
      string sRequestDataOut = "";
      string sRequestHeaderOut = "";
      string[] arrKeyValue = Transforms.SplitQuotedString(sData, ",");
      for (int i = 0; i < arrKeyValue.Length; i++) {
        string strKey = arrKeyValue[i];
        string strValue = "";
        // An item that starts with a double quote ends the request with a CustomException.
        if (arrKeyValue[i].StartsWith("\"")) {
          Logger.log(1, "JSON BuildRequestData malformed " + sData);
          throw new CustomException("JSON Extract BuildRequestData");
        }
        for (int j = 0; j < arrKeyValue[i].Length; j++) {
          if (arrKeyValue[i].Substring(j, 1).Equals(":")) {
            strKey = arrKeyValue[i].Substring(0, j).TrimEnd(':');
            strValue = arrKeyValue[i].Substring(j).TrimStart(':');
            strValue = strValue.Replace("%JWT%", sJWT);
            strValue = strValue.Replace("%nonce%", sNonce);
            strValue = strValue.Replace("%password%", stPasswd);
            strValue = strValue.Replace("%signature%", sSignature);
            strValue = strValue.Replace("%token%", sToken);
            sRequestData += strKey + ":" + strValue + " ";
            sRequestHeaderOut += strKey + ":" + strValue + " ";
            // NameValueCollection.Add appends, so a header key that appears twice in the data
            // carries both values instead of one replacing the other.
            nvHeader.Add(strKey.Trim(), strValue.Trim());
            Logger.log(3, "JSON BuildRequestData Header " + strKey);
            break;
          } else if (arrKeyValue[i].Substring(j, 1).Equals("=")) {
            strKey = arrKeyValue[i].Substring(0, j).TrimEnd('=');
            strValue = arrKeyValue[i].Substring(j).TrimStart('=');
            // Form values get only %JWT%, %token% and %password%; %nonce% and %signature% are
            // filled in header values alone.
            strValue = strValue.Replace("%JWT%", sJWT);
            strValue = strValue.Replace("%token%", sToken);
            strValue = strValue.Replace("%password%", stPasswd);
            sRequestData += strKey + "=" + strValue + " ";
            sRequestDataOut += strKey + "=" + strValue + " ";
            nvData.Add(strKey.Trim(), strValue.Trim());
            Logger.log(3, "JSON BuildRequestData Data " + strKey);
            break;
          }
        }
      }
      return sRequestData;
    }
    /// <summary>
    /// Starts on the closing '}' of the record just read and skips every character up to the next
    /// '{', leaving iPos on it for GetMember. Commas, closing brackets and the outer closing braces
    /// are passed over. When no '{' remains, iPos ends at or beyond the text length, which ends
    /// Extract's loop. The JSONLevel property must still parse as an integer, or this throws.
    /// </summary>
    private static void ExtractPostamble(string jsonText, AdapterPropertyValues stProperties, ref int iPos) {
      int iLevel = 0;
      try {
        iLevel = Convert.ToInt32(stProperties.stPreamble);
      } catch (Exception ex) {
        Logger.log(1, "Error: JSON ExtractPostamble JSONLevel property \"" + stProperties.stPreamble + "\" " + ex.Message);
        throw new CustomException("JSON ExtractPostamble");
      }
      string sChar;
      while (iPos < jsonText.Length) {
        sChar = jsonText.Substring(iPos, 1);
        if (sChar.Equals("{")) {          // next record is next, return caller to get it
          return;
        } else if (sChar.Equals("}")) {   // this is a closing bracket for the preamble
          iPos++;
          iLevel--;
          Logger.log(3, "JSON ExtractPostamble end-of-file");
        }
        iPos++;
      }
      return;
    }
    /// <summary>
    /// Moves iPos forward past the number of '{' characters given by the JSONLevel property
    /// (stPreamble), then steps back one so that iPos rests on the last of them, where GetMember
    /// expects a '{'. With level 2 and the text {"data":[{"id":"1"}]}, the braces at positions 0
    /// and 9 are counted and iPos ends at 9. Braces inside quoted strings are counted too. Text
    /// that runs out first throws, and so does a non-integer property.
    /// </summary>
    private static void ExtractPreamble(string jsonText, AdapterPropertyValues stProperties, ref int iPos) {
      int iParams;
      int iLevel = 0;
      Logger.log(3, "JSON ExtractPreamble text length " + jsonText.Length);
      string sThisChar;
      string sAccumulator;
      try {
        iParams = Convert.ToInt32(stProperties.stPreamble);
      } catch (Exception ex) {
        Logger.log(1, "Error: JSON ExtractPreamble JSONLevel property \"" + stProperties.stPreamble + "\" " + ex.Message);
        throw new CustomException("JSON ExtractPreamble");
      }
      sAccumulator = "";
      sThisChar = "";
      while (iLevel < iParams) {
        if (iPos > (jsonText.Length - 1)) {
          Logger.log(1, "Error: JSON ExtractPreamble reached EOF with level = " + iLevel);
          throw new CustomException("JSON ExtractPreamble");
        }
        sThisChar = jsonText.Substring(iPos, 1);
        iPos++;
        sAccumulator += sThisChar;
        if (sThisChar.Equals("{")) {
          Logger.log(3, "JSON ExtractPreamble level " + iLevel + " of " + iParams + "\n" + sAccumulator);
          iLevel++;
        }
      }
      // Undoes the increment made just after the last counted '{' was read.
      iPos--;
      Logger.log(3, "JSON ExtractPreamble end");
    }
    /// <summary>
    /// Copies the object that starts at iPos through its matching '}' and leaves iPos on that '}'.
    /// Each key gets sParent and a dot in front of it, nested objects are merged into the same
    /// level, arrays become one quoted string, and bare null values become the text "null". The
    /// result can then be deserialized into string pairs. Text that does not start with '{' is
    /// returned whole, with iPos unchanged.
    /// </summary>
    public string GetMember(string jsonText, string sParent, ref int iPos) {
      // * value always starts with a quote
      // * return the {}'s of a member
      // * also returns for empty results
      string sKey = "";
      String sMember = "";
      string sHierarchyMemberName = "";
      string sChar = jsonText.Substring(iPos, 1);
      string strDelPrefix = sParent.Replace("\"", "");
      // blClean stays true until this object's closing '}' is read. blNotSpace is true while a key
      // is expected and false while a value is expected; ':' and ',' switch between the two.
      bool blClean = true;
      bool blNotSpace = true;
      if (!jsonText.Substring(iPos, 1).Equals("{")) {
        Logger.log(3, "Error: JSON GetMember expected { got " + jsonText.Substring(iPos, 1));
        Logger.log(3, jsonText);
        return jsonText;
      }
      sMember = "{";
      while (blClean) {
        iPos++;
        sChar = jsonText.Substring(iPos, 1);
        if (blNotSpace) {
          if (sChar.Equals("\"")) {
            sChar = GetQuotedString(jsonText, ref iPos);
            sKey = sChar.Replace("\"", "");
            // With sParent "a.b", the key "c" becomes "a.b.c": Substring(1) drops the opening
            // quote, and a quote is put back before the prefix.
            if (strDelPrefix.Length > 0) {
              sChar = "\"" + strDelPrefix + "." + sChar.Substring(1);
            }
            sHierarchyMemberName = sChar.Replace("\"", "");
            Logger.log(5, "JSON GetMember member name " + sHierarchyMemberName);
          } else if (sChar.Equals(":")) {
            blNotSpace = false;
          } else if (sChar.Equals("}")) {
            blClean = false;
          } else if (sChar.Equals(" ")) {
          } else if (sChar.Equals("\n")) {
          } else if (sChar.Equals("\r")) {
          }
        } else {
          if (sChar.Equals("\"")) {
            sChar = GetQuotedString(jsonText, ref iPos);
            Logger.log(5, "JSON Getmember member = " + sHierarchyMemberName + " value = " + sChar);
          } else if (sChar.Equals("{")) {
            string pp = "";
            if (strDelPrefix.Length > 0) {
              pp = strDelPrefix + "." + sKey;
            } else {
              pp = sKey;
            }
            Logger.log(5, "JSON GetMember subrecord begin " + strDelPrefix + " " + sHierarchyMemberName);
            string gm = GetMember(jsonText, pp, ref iPos);
            // 1.0.12 strip leading and trailing braces of nested members
            gm = gm.TrimStart('{').TrimEnd('}', '\r', '\n');
            Logger.log(5, "JSON GetMember subrecord end " + gm);
            if (gm.Length > 0) {
              gm = "," + gm;
            } 
            sChar = "\"more\"" + gm.Trim().TrimEnd('\r', '\n');
          } else if (sChar.Equals("}")) {
            blClean = false;
          } else if (sChar.Equals("[")) {
            // The array becomes one quoted string joined by delimList[0]. The member's full dotted
            // name is passed so that objects inside the array are replaced by that name.
            sChar = GetList(jsonText, sHierarchyMemberName, ref iPos);
          } else if (sChar.Equals(",")) {
            // A comma between pairs switches back to key mode; commas inside strings and arrays
            // never reach here, because those are consumed whole.
            blNotSpace = true;
          } else if (sChar.Equals(" ")) {
          } else if (sChar.Equals("\n")) {
          } else if (sChar.Equals("\r")) {
          }
        }
        // Every character not replaced above, including spaces, line breaks, digits and the
        // letters of true or false, is copied through unchanged.
        sMember += sChar;
      }
      // Both spacings of a bare null are covered: "k": null and "k":null each become "k":"null".
      sMember = sMember.Replace(" null", "\"null\"").Replace(":null", ":\"null\"");
      Logger.log(5, "JSON GetMember " + sParent + "\n" + sMember + "\nJSON GetMember End");
      return sMember;
    }
    /// <summary>
    /// Gets a token much as Extract does, then walks arrAction. Each entry is split by
    /// Transaction.delim1 into fields: index 2 names the operation (Create, Update or Delete), and
    /// indexes 3 and 4 hold attribute lists. Create and Update send JSON built by GetMembers
    /// through WebClient.UploadString, which posts. A failure on one action is logged and the loop
    /// moves on, and sAction "undo" changes how each operation is handled.
    /// </summary>
    public int Load(AdapterPropertyValues stProperties, ArrayList arrAction, string sAction, CALLABEXMessage oMess, string sManagerMailAttribute) {
      string s_Resource, s_objectName;
      string strAttributes;
      string[] sa = new string[4];
      string[] saResource = new string[2];
      int iErrors = 0;
      Logger.log(2, "JSON Version:" + strVersion);

      String sRestResource = stProperties.stResource;
      String sSchema = stProperties.stSchema;

      // Unlike Extract, this call passes an empty load mode and does not copy the schema's
      // account, display-name or join settings into this instance, so the Update path reads
      // oSchema.strAccountName directly.
      int iNumberOfAttributes = oSchema.ReadSchema(sSchema, "", htStagingIndex, htMetaIndex);
      if (iNumberOfAttributes < 0) {
        throw new CustomException("JSON Load");
      }
      Stream responseStream = null;
      string jsonText = "";
      string strToken = "";
      try {
        // *** Create the request object, and get the response stream
        WebClient webClient = new WebClient();
        NameValueCollection nvData = new NameValueCollection();
        NameValueCollection nvHeader = new NameValueCollection();
        string strJWT = "";

        // *** handle special case for bearer token via JWT
        if (stProperties.stJWTHeader.Length > 0) {
          strJWT = BuildJWT(stProperties);
          strToken = strJWT;
        }
        // The authentication data is parsed inline here. Header and form values both get %JWT%
        // and, after trimming, %password%; %nonce%, %token% and %signature% are not filled as they
        // are in BuildRequestData.
        if (stProperties.stAuthenticationURL.Length > 0) {
          string sDataOut = "";
          string sHeaderOut = "";
          string[] arrKeyValue = Transforms.SplitQuotedString(stProperties.stAuthenticationData, ",");
          for (int i = 0; i < arrKeyValue.Length; i++) {
            string strKey = arrKeyValue[i];
            string strValue = "";
            if (arrKeyValue[i].StartsWith("\"")) {
              Logger.log(1, "JSON Extract Authentication Data malformed " + stProperties.stAuthenticationData);
              throw new CustomException("JSON Extract");
            }
            for (int j = 0; j < arrKeyValue[i].Length; j++) {
              if (arrKeyValue[i].Substring(j, 1).Equals(":")) {
                strKey = arrKeyValue[i].Substring(0, j).TrimEnd(':');
                strValue = arrKeyValue[i].Substring(j).TrimStart(':');
                strValue = strValue.Replace("%JWT%", strJWT);
                sHeaderOut += strKey + ":" + strValue + " ";
                nvHeader.Add(strKey.Trim(), strValue.Trim().Replace("%password%", stProperties.stPasswd));
                break;
              } else if (arrKeyValue[i].Substring(j, 1).Equals("=")) {
                strKey = arrKeyValue[i].Substring(0, j).TrimEnd('=');
                strValue = arrKeyValue[i].Substring(j).TrimStart('=');
                strValue = strValue.Replace("%JWT%", strJWT);
                sDataOut += strKey + "=" + strValue + " ";
                nvData.Add(strKey.Trim(), strValue.Trim().Replace("%password%", stProperties.stPasswd));
                break;
              }
            }
          }
          Logger.log(2, "JSON Extract AuthenticationData Header  " + sHeaderOut);
          Logger.log(2, "JSON Extract AuthenticationData Message " + sDataOut);
          webClient.Headers.Add(nvHeader);
          // The request type must be exactly GET to read with OpenRead; any other value posts the
          // form data.
          if (stProperties.stAuthenticationRequestType.Equals("GET")) {
            responseStream = webClient.OpenRead(stProperties.stAuthenticationURL);
            StreamReader oReader = new StreamReader(responseStream);
            jsonText = oReader.ReadToEnd().ToString();
          } else {
            byte[] b = webClient.UploadValues(stProperties.stAuthenticationURL, "POST", nvData);
            jsonText = System.Text.Encoding.UTF8.GetString(b);
          }

          int io = 0;
          // Flattened by GetMember before deserializing, as in Extract; a response that does not
          // start with '{' is passed on unchanged.
          jsonText = GetMember(jsonText, "", ref io);

          // *** pull out the access token
          JavaScriptSerializer jSerializer = new JavaScriptSerializer();
          Dictionary<string, string> jWebToken = jSerializer.Deserialize<Dictionary<string, string>>(jsonText);
          if (!jWebToken.ContainsKey(stProperties.stAuthenticationTokenName)) {
            Logger.log(1, "Warning: JSON Extract Access Token " + stProperties.stAuthenticationTokenName + " not found in member");
            throw new CustomException("JSON Extract");
          }
          strToken = jWebToken[stProperties.stAuthenticationTokenName].ToString();
          webClient.Dispose();
        }
        Logger.log(2, "JSON Extract access token received");
        // *** handle save off refresh token
        if (stProperties.stAuthenticationRefreshTokenName.Length > 0) {
          JavaScriptSerializer jSerializer = new JavaScriptSerializer();
          Dictionary<string, string> jWebToken = jSerializer.Deserialize<Dictionary<string, string>>(jsonText);
          if (!jWebToken.ContainsKey(stProperties.stAuthenticationRefreshTokenName)) {
            Logger.log(1, "Warning: JSON Extract Refresh Token " + stProperties.stAuthenticationRefreshTokenName + " not found in member");
            throw new CustomException("JSON Extract");
          }
          string strTOKEN = jWebToken[stProperties.stAuthenticationRefreshTokenName].ToString();
          Logger.log(2, "JSON Extract refresh token received");
          CALLABEXProperties.GetPasswd(stProperties.stPasswdFile, "", strTOKEN);
        }
      } catch (Exception ex) {
        Logger.log(1, "Error: JSON Load " + ex.Message + " for " + sRestResource);
        Logger.log(2, ex.StackTrace);
        throw new CustomException("JSON Load");
      }


      try {
        WebClient webClient = new WebClient();
        // The token becomes the whole Authorization header value; no scheme word is added in front
        // of it.
        webClient.Headers.Add("Authorization", strToken);
        webClient.Headers.Add("Content-Type", "application/json");
        JavaScriptSerializer jSerializer = new JavaScriptSerializer();
        NameValueCollection nvData = new NameValueCollection();
        NameValueCollection nvHeader = new NameValueCollection();
        for (int a = 0; a < arrAction.Count; a++) {
          // If an entry has fewer than five fields, the Update branch's read of sa[4] throws
          // outside the per-action try blocks, and the outer catch stops the whole loop.
          sa = arrAction[a].ToString().Split(Transaction.delim1, StringSplitOptions.None);
          s_Resource = Transaction.GetResourceName(arrAction[a].ToString());
          s_objectName = Transaction.GetObjectName(arrAction[a].ToString());

          if (sa[2].Equals("Create")) {
            if (sAction.Equals("undo", StringComparison.OrdinalIgnoreCase)) {                  // Remove Create
              Logger.log(1, "JSON Load " + s_Resource + " Create Undo " + s_objectName);
              try {
              } catch (Exception ex) {
                Logger.log(1, "Error: JSON Load " + s_Resource + " failed to undo " + s_objectName);
                Logger.log(3, ex.ToString());
                Logger.log(2, ex.StackTrace);
              }
            } else {
              string newPasswd = "";
              strAttributes = sa[3];
              // A new password is generated from the action's passwdTemplate attribute. It is
              // written to the request's password member, replacing any value mapped there.
              newPasswd = Adapters.PasswdGen(Transaction.GetValueFromAttributes(strAttributes, "passwdTemplate"));
              Logger.log(1, "JSON Load " + s_Resource + " Create " + s_objectName);
              try {
                // Only attributes that htMetaIndex maps to a member go into the request body; the
                // rest are dropped by GetMembers.
                Dictionary<string, string> dData = GetMembers(strAttributes);
                Logger.log(2, "JSON Load " + jSerializer.Serialize(dData));
                dData["password"] = newPasswd;
                string JSONData = jSerializer.Serialize(dData);
                Logger.log(2, "JSON Load " + sRestResource);
                jsonText = webClient.UploadString(sRestResource, JSONData);
                Console.WriteLine(jsonText);
              } catch (Exception ex) {
                Logger.log(1, "Error: JSON Load " + s_Resource + " Create " + ex.Message + " for " + s_objectName);
                Logger.log(2, jsonText);
                Logger.log(3, ex.ToString());
                Logger.log(3, ex.StackTrace);
              }
              try {
                // This runs even when the create request above failed, because that failure was
                // caught. The message carries the action text with delim2 and "passwd=" plus the
                // generated password appended, and the address comes from the action's
                // sManagerMailAttribute value.
                oMess.CreateMessage(arrAction[a].ToString() + Transaction.delim2[0] + "passwd=" + newPasswd, "", Transaction.GetValueFromAction(arrAction[a].ToString(), sManagerMailAttribute));
              } catch (Exception ex) {
                Logger.log(1, "Error: JSON Load " + saResource[0] + " Create " + ex.Message);
                Logger.log(3, ex.ToString());
                Logger.log(3, ex.StackTrace);
              }
            }
          }

          // *** Process an Update of a Person
          if (sa[2].Equals("Update")) {
            // For undo, the list in field 3 is sent, and the account name is taken from field 4
            // when that field holds accountName=. Otherwise the list in field 4 is sent.
            if (sAction.Equals("undo", StringComparison.OrdinalIgnoreCase)) {
              strAttributes = sa[3];
              // get the accountName from the update string
              if (sa[4].Contains("accountName=")) {
                s_objectName = Transaction.GetValueFromAttributes(sa[4], "accountName");
              }
            } else {
              strAttributes = sa[4];
            }
            Logger.log(1, "JSON Load " + s_Resource + " update " + s_objectName + " on " + s_Resource + " => " + strAttributes);
            // An empty attribute list sends nothing for this action.
            if (strAttributes.Length > 0) {
              try {
                // The account is named by the schema's accountName member; the changed attributes follow.
                Dictionary<string, string> dData = GetMembers(strAttributes);
                // If the schema's account attribute is not a key in htMetaIndex, the lookup is
                // null, ToString throws, and this update only logs through the catch below.
                dData[htMetaIndex[oSchema.strAccountName].ToString()] = s_objectName;
                string JSONData = jSerializer.Serialize(dData);
                Logger.log(2, "JSON Load " + JSONData);
                Logger.log(2, "JSON Load " + sRestResource);
                jsonText = webClient.UploadString(sRestResource, JSONData);
                Console.WriteLine(jsonText);
              } catch (Exception ex) {
                Logger.log(1, "Error: JSON Load " + s_Resource + " Update of " + s_objectName + " Failed: " + ex.Message + " for " + s_objectName);
                Logger.log(2, ex.StackTrace);
              }
            }
          }

          // *** Process a Delete
          if (sa[2].Equals("Delete")) {
            Logger.log(3, "JSON Load " + s_Resource + " delete " + s_objectName);
            // For full delete, we don't even know the IDM role as it is on the tombstone of the staging table.  Log what this method would do.
            try {
              if (sAction.Equals("undo", StringComparison.OrdinalIgnoreCase)) {
                Logger.log(1, "JSON Load " + s_Resource + " Delete Undo " + s_objectName);
              } else {
                Logger.log(1, "JSON Load Delete " + s_objectName);
              }
            } catch (Exception ex) {
              Logger.log(1, "Error: JSON Load Delete " + ex.Message + " for " + s_objectName);
              Logger.log(2, ex.ToString());
              Logger.log(3, ex.StackTrace);
            }
          }
        }
      } catch (Exception ex) {
        Logger.log(1, "Error: JSON Load " + ex.Message + " for " + sRestResource);
        Logger.log(2, ex.StackTrace);
        throw new CustomException("JSON Load");
      }
      return iErrors;
    }
    /// <summary>
    /// Maps the "name=value" pairs of an action's attributes (split by Transaction.delim2) to the
    /// schema's member names, as ExtractAttribute reads them. For example, with "LoginId,accountName"
    /// in the schema, "accountName=ann" gives LoginId = ann. Pairs with no member (passwdTemplate,
    /// resource) are left out.
    /// </summary>
    private Dictionary<string, string> GetMembers(string sAttributes) {
      Dictionary<string, string> dData = new Dictionary<string, string>();
      foreach (string strPair in sAttributes.Split(Transaction.delim2, StringSplitOptions.None)) {
        // Each pair must contain '=', because IndexOf returns -1 otherwise and Substring throws.
        // Names are matched case-insensitively through htMetaIndex, and when two pairs map to the
        // same member the later value wins.
        string strMember = (string)htMetaIndex[strPair.Substring(0, strPair.IndexOf('='))];
        if (!String.IsNullOrEmpty(strMember)) {
          dData[strMember] = strPair.Substring(strPair.IndexOf('=') + 1);
        }
      }
      return dData;
    }
    /// <summary>
    /// Returns the text strictly between the record's first '{' and its last '}'; for {"a":"1"}
    /// that is positions 1 to 7, giving "a":"1". Text that does not start with '{' is logged and an
    /// empty string is returned. The backward scan needs a '}' to stop on; without one, Substring
    /// throws once the index passes zero.
    /// </summary>
    public string StripBraces(string sRecord) {
      int iStart = 0;
      int iEnd = 0;
      int iLen;
      int iCurrent = 0;
      if (!sRecord.Substring(iCurrent, 1).Equals("{")) {
        Logger.log(1, "Error: JSON StripBraces expected { got " + sRecord.Substring(iCurrent, 1));
        return "";
      }
      while (iStart == 0) {
        string sx = sRecord.Substring(iCurrent, 1);
        if (sx.Equals("{")) {
          iStart = iCurrent + 1;
        } else if (sx.Equals("}")) {
          break;
        }
        if (sx == "\n" || sx == "\r") {
          iStart = iCurrent;
        }
        iCurrent++;
      }
      iCurrent = sRecord.Length - 1;
      Logger.log(5, "JSON StripBraces " + iCurrent + " " + sRecord.Substring(iCurrent, 1) + " in " + sRecord);
      while (iEnd == 0) {
        string sx = sRecord.Substring(iCurrent, 1);
        if (sx.Equals("}")) {
          iEnd = iCurrent;
        }
        iCurrent--;
      }
      iLen = iEnd - iStart;
      Logger.log(5, "JSON StripBraces " + iStart + " " + iEnd);
      return sRecord.Substring(iStart, iLen);
    }
    /// <summary>
    /// Reads the array that starts on '[' and returns its contents as one quoted string, leaving
    /// iPos on the closing ']'. Quoted elements lose their quotes, commas become delimList[0], and
    /// nested objects are consumed by GetMember and replaced by sParent. With the delimiter ';',
    /// the array ["a", "b"] becomes "a;b", because the regex below removes the spaces after each
    /// delimiter.
    /// </summary>
    public string GetList(string jsonText, string sParent, ref int iPos) {
      // **** starts with a [
      string sKey = "";
      string sChar = jsonText.Substring(iPos, 1);
      if (!sChar.Equals("[")) {
        Logger.log(1, "Error: JSON GetList expected [ got " + sChar);
        throw new CustomException("JSON GetList");
      }
      bool bl = true;
      Logger.log(5, "JSON GetList begin parent = " + sParent);
      while (bl) {
        iPos++;
        // TrimEnd on a single character turns a line break into an empty string, so line breaks
        // add nothing to the result.
        sChar = jsonText.Substring(iPos, 1).TrimEnd('\r', '\n');
        if (sChar.Equals("\\")) {     // escape character, pass it through
          sKey += sChar;
          iPos++;
          sChar = jsonText.Substring(iPos, 1);
        } else if (sChar.Equals("\"")) {
          sChar = GetQuotedString(jsonText, ref iPos);
          sChar = sChar.Replace("\"", "");
        } else if (sChar.Equals(",")) {
          sChar = delimList[0];
        } else if (sChar.Equals("]")) {
          sChar = "";
          bl = false;
        } else if (sChar.Equals("{")) {   // nested member, replaced by the parent name
          // The object's text is only logged; the call serves to move iPos past the object,
          // leaving it on the object's '}'.
          string nestedMember = GetMember(jsonText, sParent, ref iPos);
          Logger.log(5, "JSON GetList subrecord \n" + nestedMember + "\nJSON GetList subrecord end");
          sChar = sParent;
        }
        sKey += sChar;
      }
      // Whitespace at either end is trimmed before quoting, so [ "a" ] yields "a".
      sKey = "\"" + sKey.Trim() + "\"";
      // delimList[0] is escaped before use as a regular expression pattern, so regex
      // metacharacters in it match literally.
      sKey = Regex.Replace(sKey, Regex.Escape(delimList[0]) + " *", delimList[0].Replace("$", "$$"));
      Logger.log(5, sKey);
      Logger.log(5, "JSON GetList end parent = " + sParent);
      return sKey;
    }
    /// <summary>
    /// Returns the string that starts at iPos with both quotes kept, and leaves iPos on the closing
    /// quote. A backslash and the character after it are copied together without testing the second
    /// one, so an escaped quote does not end the string: "a\"b" comes back as all six characters.
    /// Text with no closing quote throws once Substring runs past the end.
    /// </summary>
    public string GetQuotedString(string jsonText, ref int iPos) {
      // * value starts and ends with ""
      // * returns the value with quotes attached
      string sKey = "";
      string k = "";
      string sChar = jsonText.Substring(iPos, 1);
      if (!sChar.Equals("\"")) {
        Logger.log(1, "Error: JSON GetQuotedString expected \" got " + sChar);
        throw new CustomException("JSON GetQuotedString");
      }
      while (true) {
        k += sChar;
        sKey += sChar;
        iPos++;
        sChar = jsonText.Substring(iPos, 1);
        if (sChar.Equals("\\")) {     // escape character, pass it through
          k += sChar;
          sKey += sChar;
          iPos++;
          sChar = jsonText.Substring(iPos, 1);
        } else if (sChar.Equals("\"")) {
          k += sChar;
          return k;
        }
      }
    }
    public string GetSignature(string sNonce) {
      return "";
    }
    /// <summary>
    /// Fills dr column by column for each metaverse name in htMetaIndex, taking values from the
    /// deserialized record. Each value passes through Transforms.Transform before it is stored.
    /// Then the concatenations and uniqueness checks run on the whole row, and
    /// Adapters.ExtractFilter decides whether the row is kept. Returns false for records of two
    /// characters or fewer, such as {}, and for filtered rows; a deserialization failure or any
    /// later failure is rethrown as a CustomException.
    /// </summary>
    public bool ExtractAttribute(AdapterPropertyValues stProperties, string jsonText, ref DataRow dr, ref Hashtable htUniqueValues) {
      //
      // ExtractAttribute deserializes the record text and creates a datarow for staging
      string sMV = "";
      string sSA = "";
      string sValue = "";
      string sDisplayValue = "";
      String strFilterAttribute = stProperties.stFilterAttribute;
      String strFilterValue = stProperties.stFilterValue;
      bool blReturn = true;
      if (jsonText.Length <= 2) {
        Logger.log(5, "JSON ExtractAttribute blank RecordType " + jsonText);
        return false;
      }
      JavaScriptSerializer ser = new JavaScriptSerializer();
      try {
        Dictionary<string, string> jsonMember = ser.Deserialize<Dictionary<string, string>>(jsonText);
        foreach (DictionaryEntry de in htMetaIndex) {
          sMV = de.Key.ToString();
          sSA = htMetaIndex[sMV].ToString();
          sValue = "";
          // An attribute with no mapped member stays blank unless it is resource, which takes the
          // adapter's name from stProperties.stName.
          if (sSA.Equals("")) {
            Logger.log(5, "JSON ExtractAttribute Singleton Attribute " + sMV);
            if (sMV.Equals("resource")) {
              sValue = stProperties.stName;
            }
          } else if (!htStagingIndex.Contains(sSA)) {
            Logger.log(1, "Error: JSON ExtractAttribute Metaverse Attribute " + sMV + " maps from " + sSA + " not in Staging");
          } else if (!jsonMember.ContainsKey(sSA)) {
            Logger.log(2, "Warning: JSON ExtractAttribute Staging Attribute " + sSA + " not found in member");   // other attributes may be good
          } else {
            try {
              sValue = jsonMember[sSA].ToString();
            } catch (Exception ex) {
              Logger.log(1, "Error: JSON ExtractAttribute " + sSA + " " + ex.Message);
              Logger.log(2, ex.StackTrace);
            }
          }
          // remember the value of the display name attribute for logging
          if (sMV.Equals(strDisplayName, StringComparison.OrdinalIgnoreCase)) {
            sDisplayValue = sValue;
          }
          // Transform receives Transaction.delimList[0], an array separate from this class's
          // delimList.
          sValue = Transforms.Transform(oSchema.htEvaluate, sMV, sValue, htLookupValues, Transaction.delimList[0]);
          dr[sMV] = sValue;
        }
        Transforms.Concatenate(oSchema.liConcat, oSchema.htConcat, dr);
        Transforms.CheckUniqueAttributes(htUniqueValues, oSchema.htUniqueAttributes, dr);

        // *** extract filter
        blReturn = Adapters.ExtractFilter(stProperties, dr);
        if (blReturn) {
          if (sDisplayValue != null) {
            Logger.log(4, "JSON ExtractAttribute Added " + sDisplayValue + "\n");
          } else {
            Logger.log(1, "Error: JSON ExtractAttribute display name = " + htMetaIndex[strDisplayName] + " is blank");
            throw new CustomException("JSON ExtractAttribute");
          }
        } else {
          // The rejected row is deleted and false is returned, so Extract does not add it.
          dr.Delete();
          Logger.log(4, "JSON ExtractAttribute Skipped ...... " + sDisplayValue + "\n");
        }
        return blReturn;
      } catch (Exception ex) {
        Logger.log(1, "Error: JSON ExtractAttribute Deserialize " + ex.Message);
        Logger.log(2, ex.StackTrace);
        throw new CustomException("JSON load");
      }
    }
    /// <summary>
    /// Builds header.claim.signature. The JWTHeader text and the claim text, with its placeholders
    /// filled, are each Base64-encoded from UTF-8, and the signature covers the first two parts
    /// joined by a dot. With GetEpochTime at 1000 and JWTLifetime at 3600, %issuedAt% becomes 1000
    /// and %expiresAt% becomes 4600. A lifetime that is not an integer throws, as does any signing
    /// algorithm other than exactly RS256 or HS256.
    /// </summary>
    public static string BuildJWT(AdapterPropertyValues stProperties) {
      // *** Create the header
      string b64Header = Convert.ToBase64String(Encoding.UTF8.GetBytes(stProperties.stJWTHeader));

      // *** Create the claim set JSON
      int iJWTLifetime = 3600;
      try {
        iJWTLifetime = Convert.ToInt32(stProperties.stJWTLifetime);
      } catch (Exception ex) {
        Logger.log(1, "Error: JSON BuildJWT JWTLifetime property \"" + stProperties.stJWTLifetime + "\" " + ex.Message);
        throw new CustomException("JSON BuildJWT");
      }
      int epochTime = Adapters.GetEpochTime();
      int expTime = epochTime + iJWTLifetime;
      string strClaim = stProperties.stJWTClaim;
      strClaim = strClaim.Replace("%issuedAt%", epochTime.ToString());
      strClaim = strClaim.Replace("%expiresAt%", expTime.ToString());
      strClaim = strClaim.Replace("%authenticationURL%", stProperties.stAuthenticationURL);
      Logger.log(2, "JSON BuildJWT Claim = " + strClaim);
      string b64Claim = Convert.ToBase64String(Encoding.UTF8.GetBytes(strClaim));

      // *** Create the signature
      string sJWT = b64Header + "." + b64Claim;
      string strSignature = "";
      if (stProperties.stJWTSigningAlgorithm.Equals("RS256")) {
        strSignature = SignRS256(stProperties, sJWT);
      } else if (stProperties.stJWTSigningAlgorithm.Equals("HS256")) {
        strSignature = SignHS256(stProperties, sJWT);
      } else {
        Logger.log(1, "JSON BuildJWT Signing Algorith not supported " + stProperties.stJWTSigningAlgorithm);
        throw new CustomException("JSON GetJWT");
      }
      Logger.log(2, "JSON BuildJWT signing with " + stProperties.stJWTSigningAlgorithm);
      return sJWT + "." + strSignature;
    }
    /// <summary>
    /// The key is stPasswd decoded from Base64, so that property must hold Base64 text. The MAC is
    /// returned in Base64 with its trailing '=' padding removed.
    /// </summary>
    private static string SignHS256(AdapterPropertyValues stProperties, string strJWT) {
      var hmac = new HMACSHA256(Convert.FromBase64String(stProperties.stPasswd));
      var hmachex = hmac.ComputeHash(Encoding.UTF8.GetBytes(strJWT));
      string retVal = Convert.ToBase64String(hmachex).TrimEnd('=');
      return retVal;
    }
    /// <summary>
    /// Unlike SignHS256, the key is the UTF-8 bytes of stPasswd as written, and the Base64 result
    /// keeps its padding.
    /// </summary>
    private static string SignHS1(AdapterPropertyValues stProperties, string stSignatureString) {
      var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(stProperties.stPasswd));
      byte[] strHex = hmac.ComputeHash(Encoding.UTF8.GetBytes(stSignatureString));
      string strSignature = Convert.ToBase64String(strHex);
      Logger.log(2, "JSON SignHS1 signature created");
      return strSignature;
    }
    /// <summary>
    /// Loads the certificate file named by stCertificate, with stPasswd as its password, and signs
    /// with SHA-256 using its private key. The signing goes through a new RSACryptoServiceProvider
    /// opened on the same key container name and key number (1 for an exchange key, 2 otherwise).
    /// If the private key is missing or is not an RSACryptoServiceProvider, privateKey is null and
    /// building cspParam throws.
    /// </summary>
    private static string SignRS256(AdapterPropertyValues stProperties, string strJWT) {
      var cert = new X509Certificate2(stProperties.stCertificate, stProperties.stPasswd );
      var privateKey = cert.PrivateKey as RSACryptoServiceProvider;
      var cspParam = new CspParameters {
        KeyContainerName = privateKey.CspKeyContainerInfo.KeyContainerName,
        KeyNumber = (privateKey.CspKeyContainerInfo.KeyNumber == KeyNumber.Exchange) ? 1 : 2
      };
      var aescsp = new RSACryptoServiceProvider(cspParam) { PersistKeyInCsp = false };

      string strSignature = Convert.ToBase64String(aescsp.SignData(Encoding.UTF8.GetBytes(strJWT), "SHA256"));
      return strSignature;
    }
    private static void CertificateTrust(string sCertificateTrust) {
      if (sCertificateTrust.Equals("Yes", StringComparison.OrdinalIgnoreCase)) {
        Logger.log(2, "JSON Certificate Trust " + sCertificateTrust);
      }
    }
    /// <summary>
    /// Starts from the shared defaults of Adapters.PropertyInit and then sets the values specific
    /// to this adapter.
    /// </summary>
    public AdapterPropertyValues PropertyInit() {
      AdapterPropertyValues stProperties = new AdapterPropertyValues();
      stProperties = Adapters.PropertyInit(stProperties);
      stProperties.stAuthenticationRequestType = "GET";
      stProperties.stCertificateTrust = "";
      stProperties.stFilterValueDelim = ":";
      stProperties.stJWTLifetime = "3600";      // default is 1 hour = 3600 seconds
      stProperties.stJWTSigningAlgorithm = "RS256";
      stProperties.stPageSize = "100";
      stProperties.stPasswordTemplate = "CvcnCvcc";
      // JSONLevel default: the records sit inside the second '{' of the text, as in
      // {"data":[{...},{...}]}.
      stProperties.stPreamble = "2";
      stProperties.stRequestType = "GET";
      stProperties.stSearchFilter = "(objectClass=Person)";
      return stProperties;
    }
    /// <summary>
    /// Passes straight through to Adapters.PropertyLoad, which places the property in stProperties.
    /// </summary>
    public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter, AdapterPropertyValues stProperties, int iProperty) {
      // for individual adapters, put the property in the stProperties structure
      return Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
    }
  }
}
