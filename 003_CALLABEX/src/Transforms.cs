/*
 * Applies field-level rewrites to System.Data table rows and to single strings, driven by short
 * text rules: comma-form names, %column% templates, semicolon-ended transform chains over
 * delimited multi-values, CSV lookups and unique-name templates. Callers pass two Hashtables
 * through these methods. htUniqueValues holds attribute-name-plus-value keys that CheckUnique and
 * CreateTemplateUniqueName both read and add to, and htLookupValues caches lookup files that
 * Transform loads through Lookup and LookupLoad on first use. Table helpers copy or merge columns
 * between DataTables matched on a join column, updating a row only on a single match, and fill
 * manager flags, names and mail from manager ID columns. Many checks log through Logger and then
 * throw the private CustomException; CopyIfNull logs and carries on instead, and SplitQuotedString
 * writes to the console and ends the process on an unexpected exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;

namespace CALLABEX
{
  public class Transforms
  {
    /// <summary>
    /// Version text for the class; the only instance field, since every method is static.
    /// </summary>
    public string strVersion = "1.5.1";

    /// <summary>
    /// One generator shared by all calls; CreateTemplateUniqueName draws its %random% characters
    /// from it, so repeated calls continue one sequence rather than reseeding.
    /// </summary>
    public static Random random = new Random();

    /// <summary>
    /// Private, so code outside this class can catch it only as Exception; its message is a short
    /// place label, and the detail is written to Logger before each throw.
    /// </summary>
    private class CustomException : Exception
    {
      public CustomException(string message) : base(message)
      {

      }
    }

    /// <summary>
    /// Returns true when sName is not yet a key in htUniqueValues; it only reads, so the caller
    /// adds the key once it accepts the name. CreateTemplateUniqueName passes the attribute name
    /// joined to a candidate, the same key layout CheckUniqueAttribute uses.
    /// </summary>
    private static bool CheckUniqueValue(string sName, Hashtable htUniqueValues)
    {
      // check a name is unique.

      bool bRetValue = true;
      if (htUniqueValues.Contains(sName))
      {
        bRetValue = false;
      }

      return bRetValue;
    }

    /// <summary>
    /// Runs every row through CheckUniqueAttributes against the same htUniqueValues, which is
    /// changed in place and handed back as the same object. A non-silent duplicate throws at the
    /// first offending row, and the keys already added from earlier rows stay in the table.
    /// </summary>
    public static Hashtable CheckUnique(DataTable dt, Hashtable htUniqueAttributes, Hashtable htUniqueValues)
    {
      // Ensure unique attributes in dt are unique and return  htUniqueValues.

      foreach (DataRow dr in dt.Rows)
      {
        CheckUniqueAttributes(htUniqueValues, htUniqueAttributes, dr);
      }

      return htUniqueValues;
    }

    /// <summary>
    /// htUniqueAttributes maps a column name to an action; only the exact text "silent" lets a
    /// duplicate pass, and any other action makes it throw. Values are lowercased first, so "Ann"
    /// and "ANN" clash. A null cell reads as an empty string and is skipped; a column missing from
    /// the row makes the indexer throw.
    /// </summary>
    public static void CheckUniqueAttributes(Hashtable htUniqueValues, Hashtable htUniqueAttributes, DataRow dr)
    {
      // ensure all unique attributes are present

      bool bSilent = false;
      foreach (DictionaryEntry de in htUniqueAttributes)
      {
        string sAttribute = de.Key.ToString();
        string strAttributeValue = dr[sAttribute].ToString().ToLower();
        string sAction = de.Value.ToString();
        // Reset for each attribute so one silent entry does not carry over to the next.
        bSilent = false;
        if (sAction.Equals("silent"))
        {
          bSilent = true;
        }
        CheckUniqueAttribute(htUniqueValues, sAttribute, strAttributeValue, bSilent);
      }
    }
    private static void CheckUniqueAttribute(Hashtable htUniqueValues, string strAttribute, string strAttributeValue, bool bSilent)
    {
      // ensure attribute is unique

      if (strAttributeValue.Length > 0)
      {
        // The key joins attribute name and value with no separator, e.g. mail with ann@x gives
        // mailann@x; CreateTemplateUniqueName builds its keys the same way, so both draw on the
        // same entries.
        string sValue = strAttribute + strAttributeValue;
        if (htUniqueValues.ContainsKey(sValue))
        {
          // A silent duplicate is neither logged nor added again; the first occurrence keeps the
          // key.
          if (!bSilent)
          {
            Logger.log(1, "Error: Transforms CheckUnique " + strAttribute + " duplicate value " + strAttributeValue);
            throw new CustomException("Transforms CheckUnique");
          }
        }
        else
        {
          Logger.log(5, "Transforms CheckUnique add  " + strAttribute + " value " + strAttributeValue);
          htUniqueValues.Add(sValue, "");
        }
      }
    }

    public static string CommaForm(string sValue, string comma)
    {
      //
      // --------To Comma Form---------
      //
      // Last nmae in front of comma as:
      //   Smith, Ann Marie de van Dyke  >-->  Dyke, Ann Marie de van Smith
      // If comma falg 'false' back to normal

      string sRetValue = sValue;
      // Set once the moved run starts; from then on every later word joins it. The variable first
      // collects that run and last collects the words before it.
      bool bFlag = false;

      int iP;
      // Wrapped in commas so only whole entries match: ",van," is found, while ",va," is not.
      string multipartPrefixes = ",de,mc,mac,van,von,";
      // Only the exact lowercase text "true" selects the rearranging branch; anything else, "True"
      // included, takes the branch that undoes comma form.
      if (comma.Equals("true"))
      {
        // If no comma identifies last name as following: van de ....
        iP = sValue.LastIndexOf(",");
        // Only a value without a comma is rearranged. The last word, or the run of words from the
        // first of de, mc, mac, van or von (any case), moves to the front as the surname: "Ann
        // Smith" → "Smith, Ann", "Ann van Dyke" → "van Dyke, Ann". A single word comes back
        // unchanged.
        if (iP < 0)
        {
          string[] words = new string[8];
          string last = "";
          string first = "";
          words = sValue.Split(' ');
          // Trace: "Ann Marie van Dyke" puts Ann and Marie in last, starts the run at van and
          // gives "van Dyke, Ann Marie". A prefix as the first word starts the run at once, so "De
          // Niro Robert" becomes "De Niro Robert, " with nothing after the comma.
          if (words.Length > 1) // Has a first name
          {
            sRetValue = "";
            for (int i = 0; i < words.Length; i++)
            {
              if (multipartPrefixes.Contains("," + words[i].ToLower() + ","))
              {
                first = bFlag ? first + " " + words[i] : words[i];
                bFlag = true;
              }
              else if (i == words.Length - 1 && !bFlag)
              {
                first = words[i];
                bFlag = true;
              }
              else if (bFlag)
              {
                first = first + " " + words[i];
              }
              else
              {
                last = last + " " + words[i];
              }
            }
            sRetValue = first + ", " + last.Trim();
          }
        }
      }
      else
      {
        // Pull Comma to back Default is open non
        iP = sValue.LastIndexOf(",");
        // A comma at index 0 is left alone. The part after the comma is taken from two characters
        // past it, so one space after the comma is expected: "Smith, Ann" gives "Ann Smith".
        if (iP > 0)
        {
          sRetValue = sValue.Substring(iP + 2) + " " + sValue.Substring(0, iP);
        }
      }
      return sRetValue;
    }
    /// <summary>
    /// Each field in liConcat needs a rule in htConcat, split on ':' into a mode and a template.
    /// Text after a second colon never reaches the template, and a rule with no colon throws before
    /// the try below, so it is not logged. The template is cut at its first ';'.
    /// </summary>
    public static void Concatenate(List<string> liConcat, Hashtable htConcat, DataRow dr)
    {
      // eg firstname: ConcatIfNull%lastname%.%guid%

      string sRetValue;
      foreach (string sConcatField in liConcat)
      {
        string sEvalText = htConcat[sConcatField].ToString();

        string[] words = sEvalText.Split(':');
        string sAttribute = words[0];
        string sEvaluate = words[1];
        string sInside = "";
        if (words.Length > 2)
        {
          sInside = words[2];
        }

        int iPQ = sEvaluate.IndexOf(";");
        if (iPQ < 0)
        {
          iPQ = sEvaluate.Length;
        }

        sEvaluate = sEvaluate.Substring(0, iPQ);
        string sToken = "";

        // get starting value

        sRetValue = dr[sConcatField].ToString();
        // True between an opening and a closing %, while sToken collects the column name; a % left
        // open at the end drops the collected name without error.
        bool bInside = false;

        try
        {
          // With mode ConcatIfNull, in any case, a non-empty field is kept as it is; any other
          // mode, or an empty field, appends the expanded template to the current value. Example:
          // empty firstname, template %lastname%.%guid%, lastname Smith and guid 42 give Smith.42.
          if (sAttribute.Equals("ConcatIfNull", StringComparison.OrdinalIgnoreCase) && sRetValue.Length > 0)
          {
            Logger.log(5, "Transforms ConcatIfNull false " + sConcatField + " value " + sRetValue);
          }
          else
          {
            // parse format string ... is constant
            for (int i = 0; i < sEvaluate.Length; i++)
            {
              if (bInside)
              {
                // Inside %
                if (sEvaluate.Substring(i, 1) == "%")
                {
                  // An empty accountName column puts the literal placeholder %accountName% into
                  // the result; other empty columns add nothing.
                  if (sToken.Equals("accountName", StringComparison.OrdinalIgnoreCase) && dr[sToken].ToString().Length == 0)
                  {
                    sRetValue = sRetValue + "%" + sToken + "%";
                  }
                  else
                  {
                    sRetValue = sRetValue + dr[sToken];
                  }

                  sToken = "";
                  bInside = false;
                }
                else
                {
                  sToken = sToken + sEvaluate.Substring(i, 1);
                }
              }
              else
              {
                // Outside %
                if (sEvaluate.Substring(i, 1) == "%")
                {
                  bInside = true;
                }
                else
                {
                  sRetValue = sRetValue + sEvaluate.Substring(i, 1);
                }
              }
            }
          }
          // The field is written back even when unchanged. A placeholder naming a missing column
          // throws inside the try and is logged with the rule before CustomException.
          dr[sConcatField] = sRetValue;
          Logger.log(5, "Transforms Concat " + sConcatField + " value " + sRetValue);
        }
        catch (Exception e)
        {
          Logger.log(1, "Error: Transforms Concat " + e.Message + " for attribute " + sConcatField + " " + sEvalText);
          Logger.log(1, e.StackTrace);
          Logger.log(1, "");
          throw new CustomException("Transforms Concat");
        }
      }
    }

    /// <summary>
    /// Runs the plain copy list first, then the copy-if-null list, all joined on oSchema.strJoin.
    /// An attribute in both lists is overwritten by the first pass, so the second pass finds it
    /// filled and leaves it. A failure on one attribute is logged and the loop moves on, so one bad
    /// attribute does not stop the others.
    /// </summary>
    public static void CopyIfNull(DataTable dtSource, DataTable dtTarget, Schema oSchema)
    {
      // Copy values from a source to target
      // wher target is null

      string strJoin = oSchema.strJoin;
      int recordsFound = 0;
      foreach (string sAttribute in oSchema.alCopy)
      {
        try
        {
          recordsFound = CopyAttribute(dtSource, dtTarget, strJoin, sAttribute, false);
          // A count of -1 means CopyAttribute found the join column missing from a table or the
          // attribute missing from the source.
          Logger.log(3, "Transform Copy updated " + sAttribute + " " + recordsFound);
        }
        catch (Exception e)
        {
          Logger.log(1, "Error: Transform Copy " + e.Message);
          Logger.log(2, e.StackTrace);
        }
      }

      recordsFound = 0;
      foreach (string sAttribute in oSchema.alCopyIfNull)
      {
        try
        {
          recordsFound = CopyAttribute(dtSource, dtTarget, strJoin, sAttribute, true);
        }
        catch (Exception e)
        {
          Logger.log(1, "Error: Transform Copy " + e.Message);
          Logger.log(2, e.StackTrace);
        }
      }
    }

    /// <summary>
    /// Returns the number of target rows written, 0 when the target lacks the attribute, or -1 when
    /// either table lacks the join column or the source lacks the attribute. An empty join name
    /// throws. Each target row looks up its source rows with DataTable.Select on the join value.
    /// </summary>
    private static int CopyAttribute(DataTable dtSource, DataTable dtTarget, string strJoin, string strAttribute, bool ifNull)
    {
      // Copy 1 attribute
      int iRetValue = 0;

      if (string.IsNullOrEmpty(strJoin))
      {
        Logger.log(1, "Error: Transform Copy join attribute flag is null");
        throw new CustomException("Transform Copy");
      }

      if (!dtTarget.Columns.Contains(strJoin))
      {
        Logger.log(1, "Error: Transform Copy Target table does not contain join key \"" + strJoin + "\"");
        return -1;
      }

      if (!dtSource.Columns.Contains(strJoin))
      {
        Logger.log(1, "Error: Transform Copy Source table does not contain join key \"" + strJoin + "\"");
        return -1;
      }

      if (!dtTarget.Columns.Contains(strAttribute))
      {
        Logger.log(2, "Transform Copy Target table does not contain " + strAttribute);
        return 0;
      }

      if (!dtSource.Columns.Contains(strAttribute))
      {
        Logger.log(1, "Error: Transform Copy Source table does not contain \"" + strAttribute + "\"");
        return -1;
      }

      foreach (DataRow drTarget in dtTarget.Rows)
      {
        string strTargetJoinValue = drTarget[strJoin].ToString();
        // Single quotes are doubled for the filter expression: a join value O'Neil becomes id =
        // 'O''Neil'.
        DataRow[] drs = dtSource.Select(strJoin + " = '" + strTargetJoinValue.Replace("'", "''") + "'");
        // Only a single match is copied; no match or several matches are logged and the row stays
        // as it was.
        if (drs.Length == 0)
        {
          Logger.log(5, "Transform Copy missing managed resource attribute " + strJoin + "=" + strTargetJoinValue);
        }
        else if (drs.Length > 1)
        {
          Logger.log(5, "Transform Copy managed resource multiple joins with " + strJoin + "=" + strTargetJoinValue);
        }
        else
        {
          string strSourceValue = drs[0][strAttribute].ToString();
          // With ifNull a non-empty target keeps its value; without it every matched row is
          // overwritten, even with an empty source value. The source is stored as text, so a null
          // source cell becomes an empty string.
          if (!string.IsNullOrEmpty(drTarget[strAttribute].ToString()) & ifNull)
          {
            Logger.log(5, "Transform CopyIfNull " + strAttribute + " " + strTargetJoinValue + " is not null " + drTarget[strAttribute].ToString());
          }
          else
          {
            drTarget[strAttribute] = strSourceValue;
            if (ifNull)
            {
              Logger.log(5, "Transform CopyIfNull " + strAttribute + " " + strTargetJoinValue + " value= " + strSourceValue);
            }
            else
            {
              Logger.log(5, "Transform Copy " + strAttribute + " " + strTargetJoinValue + " value= " + strSourceValue);
            }

            iRetValue++;
          }
        }
      }

      return iRetValue;
    }

    /// <summary>
    /// Expects exactly 15 characters before the first '(' and the first ')' at index 19 or later,
    /// so the parentheses hold at least three characters; anything else throws. Returns what
    /// follows the first ')', which CreateTemplateUniqueName parses as the name template of
    /// %column% parts and constants.
    /// </summary>
    public static string GetTemplateAttributes(string sToken)
    {
      // eg. sToken = UPN=make(guid)guid
      // eg. sToken = samaccountname=makeBase32(first_name,last_name,base64random)random,33
      string sRetValue = "";
      if (sToken.IndexOf("(") == 15 && sToken.IndexOf(")") > 18)
      {
        string sTemp = sToken.Substring(15);
        sRetValue = sTemp.Substring(sTemp.IndexOf(")") + 1);
      }
      else
      {
        Logger.log(1, "Error Transaction CheckAccounts CreateTemplate bad format " + sToken);
        throw new CustomException("Transaction CheckAccounts");
      }

      return sRetValue;
    }
    /// <summary>
    /// Applies the same format check as GetTemplateAttributes and returns the text between '(' and
    /// the first ')'. For a token whose first 15 characters are followed by
    /// (1.3,1,4)%first%.%last%, this gives 1.3,1,4 and GetTemplateAttributes gives %first%.%last%.
    /// </summary>
    public static string GetTemplateFormat(string sToken)
    {
      // eg. sToken = UPN=make(guid)guid
      // eg. sToken = samaccountname=makeBase32(first_name,last_name,base64random)random,33
      string sRetValue = "";
      if (sToken.IndexOf("(") == 15 && sToken.IndexOf(")") > 18)
      {
        string sTemp = sToken.Substring(15);
        sRetValue = sTemp.Substring(1, sTemp.IndexOf(")") - 1);
      }
      else
      {
        Logger.log(1, "Error Transaction CheckAccounts CreateTemplate bad format " + sToken);
        throw new CustomException("Transaction CheckAccounts");
      }

      return sRetValue;
    }
    /// <summary>
    /// Keys in htLookup are the attribute name joined to a source value, plus one
    /// attribute-plus-token marker that records the file as loaded, so each file loads once per
    /// table, attribute and token. Resolution order: the exact value, then an "=" entry that
    /// returns the value unchanged, then a "*" default, else an empty string. Example: file line
    /// jp,Japan under attribute country gives countryjp → Japan. Whether matching ignores case
    /// depends on the comparer htLookup was built with.
    /// </summary>
    public static string Lookup(string sToken, Hashtable htLookup, string sAttribute, string sValue)
    {
      // Lookup a translation.

      // load the lookup file only if the lookup is requested

      if (!htLookup.Contains(sAttribute + sToken))
      {
        LookupLoad(htLookup, sToken, sAttribute);
      }

      string sRetValue = "";
      if (htLookup.Contains(sAttribute + sValue))
      {
        sRetValue = htLookup[sAttribute + sValue].ToString();
        Logger.log(5, "Transforms Lookup found " + sAttribute + " " + sValue + " -> " + sRetValue);
      }
      else
      {
        if (htLookup.Contains(sAttribute + "="))
        {
          sRetValue = sValue;
          Logger.log(5, "Transforms Lookup found = " + sAttribute + " value " + sValue + " => " + sRetValue);
        }
        else
        if (htLookup.Contains(sAttribute + "*"))
        {
          sRetValue = htLookup[sAttribute + "*"].ToString();
          Logger.log(5, "Transforms Lookup found * " + sAttribute + " value " + sValue + " -> " + sRetValue);
        }
        else
        {
          Logger.log(5, "Lookup failed to find " + sValue + " No Default *");
        }
      }

      return sRetValue;
    }

    /// <summary>
    /// The token must hold exactly one '='; everything after it is the file path, used as it
    /// stands. The loaded marker is added before the file opens, so if opening the file or reading
    /// a bad line throws, later calls see the marker and do not load again.
    /// </summary>
    public static void LookupLoad(Hashtable htLookup, string sToken, string sAttribute)
    {
      // load the lookup file only if the lookup is requested

      string[] words = sToken.Split('=');
      if (words.Length != 2)
      {
        Logger.log(1, "Error: Transforms Lookup attribute transform syntax error strToken lookup=filename is " + sToken);
        throw new CustomException("Transforms LookupLoad");
      }

      string csvLookupFileName = words[1];

      Logger.log(3, "Transforms LookupLoad loading " + csvLookupFileName);
      htLookup.Add(sAttribute + sToken, "");

      System.IO.Stream fileStreamLookup = System.IO.File.OpenRead(csvLookupFileName);
      System.IO.StreamReader fileReaderLookup = new System.IO.StreamReader(fileStreamLookup);
      string strReadLookup = fileReaderLookup.ReadLine();
      while (strReadLookup != null)
      {
        // Lines starting with // are skipped. Other lines are split with SplitQuotedString, so a
        // quoted key or value may contain commas; columns after the second are ignored.
        if (strReadLookup.StartsWith("//"))
        {
          // comment, skip line
        }
        else
        {
          // eg jp->Japan,Germany->Deutschland
          string[] sWords = strReadLookup.Split(',');
          sWords = SplitQuotedString(strReadLookup, ",");
          // A blank line splits into one empty column and so fails here.
          if (sWords.Length < 2)
          {
            Logger.log(1, "Error: Transforms LookupLoad bad line " + strReadLookup);
            throw new CustomException("Transforms LookupLoad");
          }

          Logger.log(3, "Transforms LookupLoad " + sAttribute + " " + sWords[0] + " value = " + sWords[1]);
          // Repeating a key with the same value is accepted; a different value throws, so a key
          // can never map to two values.
          if (htLookup.Contains(sAttribute + sWords[0]))
          {
            string sTemp = htLookup[sAttribute + sWords[0]].ToString();
            if (sTemp != sWords[1])
            {
              Logger.log(1, "Error: Transforms LookupLoad. Duplicate in " + csvLookupFileName + " " + sAttribute + sWords[0] + " value " + sTemp + " new value " + sWords[1]);
              throw new CustomException("Transforms LookupLoad");
            }
          }
          else
          {
            htLookup.Add(sAttribute + sWords[0], sWords[1]);
          }
        }

        strReadLookup = fileReaderLookup.ReadLine();
      }

      fileStreamLookup.Close();
    }

    /// <summary>
    /// Every line, blank ones included, becomes a key with an empty value. Hashtable.Add throws on
    /// a key already present, whether it is repeated in the file or was loaded before.
    /// </summary>
    public static void HashTableLoad(Hashtable htLookupValues, string sFileName)
    {
      // Load values from a single column of values

      System.IO.Stream fileStreamLookup = System.IO.File.OpenRead(sFileName);
      System.IO.StreamReader fileReaderLookup = new System.IO.StreamReader(fileStreamLookup);
      string strReadLookup = fileReaderLookup.ReadLine();
      while (strReadLookup != null)
      {
        htLookupValues.Add(strReadLookup, "");

        Logger.log(3, "Transforms HashTableLoad Values " + strReadLookup);
        strReadLookup = fileReaderLookup.ReadLine();
      }
      fileStreamLookup.Close();
    }

    /// <summary>
    /// Builds candidate names from the template after the ')' and the comma-separated format list
    /// inside the parentheses, one format per template part. Returns the first candidate whose
    /// attribute-name-plus-candidate key is absent from htUniqueValues, after adding that key.
    /// Returns an empty string when a %column% is missing, a % is unbalanced, or every candidate is
    /// taken. A part/format count mismatch, a second %*% or a non-numeric format throws.
    /// </summary>
    public static string CreateTemplateUniqueName(string sAttributeName, DataRow dr, string sToken, string sRandomString, Hashtable htUniqueValues)
    {
      // turns TEMPLATE=UniqueName(First_Name,Last_Name)First.3,Last.3 into a unique name such as abcdef@example.com
      // 
      // The algorithm:
      //   break up token into 2 parts
      //   eg. sValueList "First_Name,Last_Name"      eg "First.1,Last.4"      eg "First.1,Last.4 @example.com,.0"
      //   loop in first part for base value for non-numeric portions of string.
      //        abcde@example.com will be the first value for "abcde" when parsed "First.1,Last.4 @example.com"
      //
      //        Use first.x as the first x characters of the first name.
      //        Use first.x.y as the first x characters of the first name.
      //   loop in second part for descriminator for numeric portions of string
      //        use pick.n where n in the descriminator.
      //        use pick.n,m for each descriminator item in a multi component descriminator
      //        no points if descriminator is ., pick. or .pick.
      //   Look to the first part of the algorithm for the length of the string.
      //   put token together,

      string sDescriminator;
      // Each template part fills one slot, so a template can hold at most 64 parts.
      string[] lsBase = new string[64];
      string[] lsToken = new string[64];
      string[] words;

      int iN = 0;
      int iMin, iMax;
      int iMinPreferred = 0;
      int iFoundDescriminatorPart = 0;
      int iValue;

      bool bToken = false;
      bool bFoundDescriminatorString = false;

      string sRetValue = "";

      string sNameTemplate = GetTemplateAttributes(sToken);
      string sNameFormat = GetTemplateFormat(sToken);

      iFoundDescriminatorPart = 0;
      sDescriminator = "";
      bToken = false;
      bFoundDescriminatorString = false;

      // loop in first part for base value for non-numeric portions of string.
      // abcde@example.com will be the first value for "abcde" when parsed "First.1,Last.4 @example.com"

      for (int i = 0; i < sNameTemplate.Length; i++)
      {
        // Characters between % signs name a part, and text outside them is a constant part:
        // %first%.%last% gives three slots, the row's first value, the constant "." and the row's
        // last value. %*% becomes a counter slot and %random%, in any case, a random slot, each
        // stored as its marker text.
        if (sNameTemplate.Substring(i, 1).Equals("%") & bToken)
        {
          bToken = false;
          if (sDescriminator.Equals("*") & bFoundDescriminatorString)
          {
            Logger.log(1, "Error: MakeUniqueName only 1 discriminator allowed in " + sNameTemplate);
            throw new CustomException("Transforms MakeUniqueName");
          }
          else
            if (sDescriminator.Equals("*"))  // found wildcard %*%
          {
            lsBase[iN] = "%*%";
            sDescriminator = "";
            bFoundDescriminatorString = true;
            iN++;
            Logger.log(5, "Transforms MakeUniqueName new discriminator " + iN);
          }
          else
              if (sDescriminator.Equals("random", StringComparison.OrdinalIgnoreCase))  // found random %random%
          {
            lsBase[iN] = "%random%";
            sDescriminator = "";
            iN++;
            Logger.log(5, "Transforms MakeUniqueName random " + iN);
          }
          else
          {
            try
            {
              lsBase[iN] = dr[sDescriminator].ToString();
              iN++;
              Logger.log(5, "Transforms MakeUniqueName new attribute " + iN + " = " + sDescriminator);
              sDescriminator = "";
            }
            catch (Exception)
            {
              // A column missing from the row ends the whole attempt with an empty string rather
              // than a throw.
              Logger.log(1, "Error: Transforms MakeUniqueName Metaverse does not contain " + sDescriminator);
              return "";
            }
          }
        }
        else
          if (sNameTemplate.Substring(i, 1).Equals("%") && !bToken)
        {
          // An opening % flushes any constant gathered so far; adjacent placeholders leave nothing
          // to flush.
          if (sDescriminator.Length > 0)
          {
            lsBase[iN] = sDescriminator;
            iN++;
            Logger.log(5, "Transforms MakeUniqueName new constant " + iN + " = " + sDescriminator);
          }

          bToken = true;
          sDescriminator = "";
        }
        else
            if (bToken) // inside % expression
        {
          sDescriminator = sDescriminator + sNameTemplate.Substring(i, 1);
        }
        else
              if (!bToken) // outside % expression
        {
          sDescriminator = sDescriminator + sNameTemplate.Substring(i, 1);
        }
      }

      // Pickup last character
      if (sDescriminator.Length > 0)
      {
        lsBase[iN] = sDescriminator;
        iN++;
        Logger.log(5, "Transforms MakeUniqueName new constant " + iN + " = " + sDescriminator);
      }

      Logger.log(5, "Transforms MakeUniqueName number of items " + iN);

      // An unclosed % ends the attempt with an empty string.
      if (bToken)
      {
        Logger.log(1, "Error: Transforms MakeUniqueName unbalanced % in NameTemplate " + sNameTemplate);
        return "";
      }

      // check balance of unique name descriptions
      //
      // loong in second part for descriminator for numeric portions of string
      // use pick.n where n in the descriminator.
      // use pick.n.m for each descriminator item in a multi component descriminator
      // no points if descriminator is ., pick., or .pick.

      words = sNameFormat.Split(',');
      // Formats pair with slots by position, so %first%.%last% needs three entries, the constant
      // included.
      if (iN != words.Length)
      {
        Logger.log(1, "Error: Transforms MakeUniqueName number of values " + iN + " must equal number of format descriptions " + words.Length);
        throw new CustomException("Transforms MakeUniqueName");
      }

      // First pass: iMinPreferred becomes the widest gap between a slot's preferred and maximum
      // length, which is how many extra rounds it takes for every slot to reach its maximum. The
      // counter slot sets the counter range through MakeUniqueDescriminator.
      iMax = 0;
      for (int i = 0; i < iN; i++)
      {
        iMin = MakeUniqueGetDefault(words[i].ToString(), lsBase[i].ToString());
        iMax = MakeUniqueGetMax(words[i].ToString(), lsBase[i].ToString());
        if (iMinPreferred < iMax - iMin)
        {
          iMinPreferred = iMax - iMin;
        }

        // The slot holds the three-character marker, so MakeUniqueGetMax caps its maximum at 3 and
        // the counter range is 9, 99 or 999; a maximum of 0 throws.
        if (lsBase[i].Equals("%*%")) // found wildcard,
        {
          iFoundDescriminatorPart = MakeUniqueDescriminator(words[i].ToString(), iMax);
        }
        Logger.log(3, "Transforms MakeUniqueName " + lsBase[i] + " preferred " + iMin + " maximum " + iMax);
      }

      // Rounds run from 0 to this total inclusive. Example: %first%%last%%*% with formats 1.3,4,2,
      // first Ann and last Smith gives gaps of 2, 0 and 0 and a counter range of 99, so rounds 0
      // to 101 try ASmit, AnSmit and AnnSmit, then AnnSmit1 up to AnnSmit99.
      iFoundDescriminatorPart = iFoundDescriminatorPart + iMinPreferred;

      Logger.log(4, "Transforms MakeUniqueName Number of retries = " + iFoundDescriminatorPart);

      // The following part of the code assumes:
      //    first.n - first n characters of concatenation.
      //    first.n,m - first n until m characters of concatentation.
      //    last.n,first.m - last n characters, with preference to m first characters.

      for (int j = 0; j <= iFoundDescriminatorPart; j++)
      {
        for (int i = 0; i < iN; i++)
        {
          iMin = MakeUniqueGetDefault(words[i].ToString(), lsBase[i].ToString());
          iMax = MakeUniqueGetMax(words[i].ToString(), lsBase[i].ToString());

          // Each round lengthens every slot by one from its preferred length, capped by its
          // maximum and by the row value's length; an empty row value adds nothing.
          iValue = iMin + j;

          if (iValue > iMax)
          {
            // exceeds maximum size set max
            iValue = iMax;
          }
          if (iValue > lsBase[i].Length)
          {
            // exceeds record size set to record size
            iValue = lsBase[i].Length;
          }

          // The counter is left out until every slot has reached its full length; from the next
          // round on it counts 1, 2, 3 and so on.
          if (j > iMinPreferred && lsBase[i].Equals("%*%"))
          {
            // add wildcard after existing data in file sequence. 

            string sTemp = Convert.ToString(j - iMinPreferred);
            sRetValue = sRetValue + sTemp;
          }
          else
              if (j <= iMinPreferred && lsBase[i].Equals("%*%"))
          {
            // add wildcard after existing data in file sequence. 
            continue;
          }
          else
              if (lsBase[i].Equals("%random%"))
          {
            // add random after existing data in random sequence.
            string strRandom = "";
            // A random slot adds as many characters as its maximum, which the eight-character
            // marker caps at 8, each picked from sRandomString; a fresh string is drawn every
            // round.
            int iMaxRandom = MakeUniqueGetMax(words[i].ToString(), lsBase[i].ToString()); ;
            for (int r = 0; r < iMaxRandom; r++)
            {
              strRandom = strRandom + sRandomString[random.Next(sRandomString.Length)];
            }
            sRetValue = sRetValue + strRandom;
          }
          else
          {
            // add next character in string
            sRetValue = sRetValue + lsBase[i].Substring(0, iValue);
          }
        }

        Logger.log(5, "Transforms MakeUniqueName " + sAttributeName + " " + sRetValue + " UniqueValues " + htUniqueValues.Count);

        // Uniqueness is checked on the attribute name joined to the candidate. A taken candidate
        // is cleared so the next round starts empty, and after the last round the cleared value is
        // what gets returned.
        if (CheckUniqueValue(sAttributeName + sRetValue, htUniqueValues))
        {
          // check if string is unique

          Logger.log(4, "Transforms MakeUniqueName " + sRetValue + " is Unique");
          htUniqueValues.Add(sAttributeName + sRetValue, "");

          break;
        }
        else
        {
          sRetValue = "";
        }
      }

      return sRetValue;
    }

    /// <summary>
    /// Maps a counter width of 1, 2 or 3 digits to the largest counter, 9, 99 or 999; 0 and
    /// anything above 3 throw.
    /// </summary>
    private static int MakeUniqueDescriminator(string sFormat, int iMax)
    {
      int iRetValue;
      switch (iMax)
      {
        case 0:
        {
          Logger.log(1, "Transforms MakeUniqueName " + sFormat + " too small. Min 1");
          throw new CustomException("Transforms MakeUniqueName");
        }

        case 1:
        {
          iRetValue = 9;
          break;
        }

        case 2:
        {
          iRetValue = 99;
          break;
        }

        case 3:
        {
          iRetValue = 999;
          break;
        }
        default:
        {
          Logger.log(1, "Transforms MakeUniqueName " + sFormat + " too large. Max 1000");
          throw new CustomException("Transforms MakeUniqueName");
        }
      }

      Logger.log(5, "Transforms MakeUniqueDescriminator MaxNo " + iRetValue);

      return iRetValue;
    }

    /// <summary>
    /// Reads the preferred length from a format: an empty format means the whole value, n means n,
    /// and n.m means n. The result is capped at the value's length unless the value is empty.
    /// Example: 1.3 with Ann gives 1, an empty format with Smith gives 5, and 9 with Ann gives 3;
    /// non-numeric text throws.
    /// </summary>
    public static int MakeUniqueGetDefault(string sFormat, string sValue)
    {
      int iRetValue;
      string[] words = sFormat.Split('.');
      try
      {
        if (words.Length == 1)
        {
          if (words[0].Length == 0)
          {
            iRetValue = sValue.Length;
          }
          else
          {
            iRetValue = Convert.ToInt32(words[0]);
          }
        }
        else
        {
          iRetValue = Convert.ToInt32(words[0]);
        }
      }
      catch (Exception)
      {
        Logger.log(1, "Error: Transforms MakeUniqueName NameFormat " + sFormat + " is not numeric");
        throw new CustomException("Transforms MakeUniqueName");
      }

      if (iRetValue > sValue.Length && sValue.Length > 0)
      {
        iRetValue = sValue.Length;
      }

      return iRetValue;
    }

    /// <summary>
    /// Reads a format the way MakeUniqueGetDefault does, except that n.m gives m, the maximum
    /// length, and any third number is ignored. Example: 1.3 with Ann gives 3, and 1.9 with Ann is
    /// capped to 3.
    /// </summary>
    public static int MakeUniqueGetMax(string sFormat, string sValue)
    {
      int iRetValue;
      string[] words = sFormat.Split('.');
      try
      {
        if (words.Length == 1)
        {
          if (words[0].Length == 0)
          {
            iRetValue = sValue.Length;
          }
          else
          {
            iRetValue = Convert.ToInt32(words[0]);
          }
        }
        else
        {
          iRetValue = Convert.ToInt32(words[1]);
        }
      }
      catch (Exception)
      {
        Logger.log(1, "Error: Transforms MakeUniqueName NameFormat " + sFormat + " is not numeric");
        throw new CustomException("Transforms MakeUniqueName");
      }

      if (iRetValue > sValue.Length && sValue.Length > 0)
      {
        iRetValue = sValue.Length;
      }

      return iRetValue;
    }

    /// <summary>
    /// Each row of dt names its own join column in its MergeJoin column and is matched against
    /// dtTarget on that column's value. Only a single match is updated: every column that dtTarget
    /// also has, except resource in any case, is written as text, MergeJoin included when the
    /// target has it. No match or several matches are logged and skipped, and any exception is
    /// logged and rethrown as CustomException. The returned table is dtTarget itself, changed in
    /// place.
    /// </summary>
    public static DataTable Merge(DataTable dtTarget, DataTable dt)
    {
      // Merge dt Attribute values into a target dtTarget
      // dt is the merge from CSV
      // dtTarget is a temporary dataset

      // column by column
      // for matching rows

      try
      {
        string sMergeJoin;
        string sMergeJoinValue;
        foreach (DataRow dr in dt.Rows)
        {
          // get the merge key

          sMergeJoin = dr["MergeJoin"].ToString();
          sMergeJoinValue = dr[sMergeJoin].ToString();

          // Single quotes in the join value are doubled for the Select filter.
          DataRow[] drs = dtTarget.Select(sMergeJoin + " = '" + sMergeJoinValue.Replace("'", "''") + "'");
          Logger.log(3, "Transform Merge " + sMergeJoin + " " + sMergeJoinValue + " number of rows = " + drs.Length);
          if (drs.Length == 0)
          {
            Logger.log(3, "Transform Merge Join Value " + sMergeJoinValue + " not found");
          }
          else
              if (drs.Length == 1)
          {
            // update columns of drsTarget[0]

            foreach (DataColumn dc in dt.Columns)
            {
              // ignore the Resource column. It is used to identify the file being processed

              if (dtTarget.Columns.Contains(dc.ToString()) && !dc.ToString().Equals("resource", StringComparison.OrdinalIgnoreCase))
              {
                int iColumnIndex = dtTarget.Columns.IndexOf(dc.ToString());
                Logger.log(5, "Transform Merge attribute " + dc.ToString() + " value " + dr[dc]);
                drs[0][dc.ToString()] = dr[dc].ToString();
              }
            }
          }
          else
          {
            // too many key matches
            Logger.log(3, "Transform Merge Join Value " + sMergeJoinValue + " not unique");
          }
        }
        return dtTarget;
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: Transform Merge " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        throw new CustomException("Transform Merge");
      }
    }

    /// <summary>
    /// A list without the delimiter comes back unchanged. Otherwise empty items are dropped and the
    /// rest are sorted by ArrayList.Sort with the default comparer, which follows the current
    /// culture: b;;a;c with ; gives a;b;c.
    /// </summary>
    public static string SortList(string sList, string sDelimList)
    {
      // sort a delimtered list

      string sRetValue = "";

      if (sList.Contains(sDelimList))
      {
        ArrayList al = new ArrayList();

        string[] split = sList.Split(new string[] { sDelimList }, StringSplitOptions.RemoveEmptyEntries);

        for (int i = 0; i < split.Length; i++)
        {
          al.Add(split[i]);
        }
        al.Sort();

        System.Collections.IEnumerator myEnumerator = al.GetEnumerator();
        while (myEnumerator.MoveNext())
          sRetValue = sRetValue + myEnumerator.Current.ToString() + sDelimList;

        if (sRetValue.Length > 0)
        {
          sRetValue = sRetValue.Substring(0, sRetValue.Length - sDelimList.Length);
        }
      }
      else
      {
        sRetValue = sList;
      }

      return sRetValue;
    }
    /// <summary>
    /// Splits on the first character of sDelim after appending sDelim, so the last field is
    /// terminated too. A field starting with " runs to the next ", which must be followed by the
    /// delimiter, and its quotes are removed: "Main St, 5",Ann,Smith gives Main St, 5 then Ann then
    /// Smith. A quote inside a quoted field ends it.
    /// </summary>
    public static string[] SplitQuotedString(string sQuotedString, string sDelim)
    {
      // Split into strings
      // Quoted strings are special
      //
      // address
      // "address",firstname,lastname
      //

      int y = 0;
      int endQ;
      int startX;
      int offset;
      string[] cols = new string[32];

      try
      {

        char cDelim = sDelim.ToCharArray()[0];
        sQuotedString = sQuotedString + sDelim;
        while (sQuotedString.Length > 0)
        {
          if (sQuotedString.StartsWith("\""))
          {
            endQ = sQuotedString.Substring(1).IndexOf('"');
            // Mismatched or malformed input returns early with the full 32-slot array, its
            // unfilled slots null, and for a malformed field that slot set to empty.
            if (endQ < 0)
            {
              System.Console.WriteLine("Error: Transforms SplitLine Line has mismatched \"s " + sQuotedString);
              return cols;
            }
            startX = 1;
            offset = 2;
          }
          else
          {
            endQ = sQuotedString.IndexOf(cDelim);
            startX = 0;
            offset = 1;
          }
          cols[y] = sQuotedString.Substring(startX, endQ);
          // For an unquoted field this test always passes; for a quoted one it checks the
          // character after the closing quote. It compares against the whole sDelim, so sDelim
          // must be a single character.
          if (sQuotedString.Substring(startX + endQ + offset - 1, 1) != sDelim)
          {
            System.Console.WriteLine("Error: Transforms SplitLine has malformed Line " + sQuotedString);
            cols[y] = "";
            return cols;
          }
          sQuotedString = sQuotedString.Substring(startX + endQ + offset);
          y++;
        }

        // Trims the array to the fields found. More than 32 fields overflow it and land in the
        // catch, which ends the process.
        System.Array.Resize(ref cols, y);

        return cols;
      }
      catch (System.Exception e)
      {
        System.Console.WriteLine("Error: Transforms SplitLine reading line " + e.Message);
        System.Console.WriteLine(sQuotedString);
        System.Console.WriteLine(e.ToString());
        // Ends the whole process with exit code -1; the return after it is never reached.
        System.Environment.Exit(-1);
        return cols;
      }
    }

    /// <summary>
    /// Returns field iField, counted from 0, of sValue split on a one-character separator, trimmed.
    /// A separator preceded by a backslash does not split, and the backslash stays in the field:
    /// a,b\,c,d with field 1 gives b\,c. A value without the separator is returned whole whatever
    /// iField is, and a field past the end gives an empty string.
    /// </summary>
    public static string SubstringLeft(string sValue, int iField, string sSeparator)
    {
      string sRetValue = "";
      string sAt;
      string sPrev = "";
      int iPos = 0;
      int iStart = 0;
      int iCount = 0;
      bool bDone = false;
      string sTemp;

      if (sSeparator.Length > 1)
      {
        Logger.log(1, "Error: Transforms Substring separator must be single character " + sSeparator);
        throw new CustomException("Transforms Substring");
      }

      sRetValue = sValue;
      if (sValue.Contains(sSeparator))
      {
        // need to add separator to end of value so that parser will always find terminator

        sTemp = sValue + sSeparator;
        while (!bDone)
        {
          sAt = sTemp.Substring(iPos, 1);

          if (sAt.Equals(sSeparator))
          {
            // Only the single character before is checked, so a doubled backslash still keeps the
            // separator from splitting.
            if (!sPrev.Equals("\\"))
            {
              // found separator
              if (iCount == iField)
              {
                sRetValue = sTemp.Substring(iStart, iPos - iStart);
                bDone = true;
              }
              else
              {
                iStart = iPos + 1;
                iCount++;
              }
            }
          }
          sPrev = sAt;
          iPos++;
          if (iPos == sTemp.Length)
          {
            if (!bDone) { sRetValue = ""; }
            bDone = true;
          }
        }
      }
      return sRetValue.Trim();
    }

    /// <summary>
    /// Reverses the value, takes the field from the left and reverses it back, so iField counts
    /// from the right: a,b,c with field 0 gives c and field 1 gives b.
    /// </summary>
    public static string SubstringRight(string sValue, int iField, string sSeparator)
    {
      string sRetValue = StringReverse(sValue);
      sRetValue = SubstringLeft(sRetValue, iField, sSeparator);
      sRetValue = StringReverse(sRetValue);

      return sRetValue;
    }

    public static string StringReverse(string sValue)
    {
      string sRetValue = "";
      int sLength = sValue.Length;
      for (int i = sValue.Length - 1; i >= 0; i--)
      {
        sRetValue = sRetValue + sValue.Substring(i, 1);
      }

      return sRetValue;
    }

    public static string TitleCase(string input)
    {
      string sRetValue = "";
      if (String.IsNullOrEmpty(input)) return string.Empty;

      // Lowercases everything, then capitalises each space-separated word: "ANN marie" → "Ann
      // Marie". An empty word from a double or trailing space keeps its space; leading spaces
      // are trimmed.
      string[] words = input.ToLower().Split(' ');
      foreach (var word in words)
      {
        if (word.Length == 0)
        {
          sRetValue = sRetValue + " ";
          continue;
        }
        // Upper-cases the first character with the current culture and keeps the rest as
        // lowercased above.
        sRetValue = sRetValue + " " + word.Substring(0, 1).ToUpper() + word.Substring(1, word.Length - 1);
      }
      return sRetValue.TrimStart();
    }

    /// <summary>
    /// Every cell of every row is written back, cells of columns with no rule included, so a null
    /// cell becomes an empty string.
    /// </summary>
    public static void Transform(Hashtable htEvaluate, DataTable dt, Hashtable htLookupValues, string sDelimList)
    {
      foreach (DataRow dr in dt.Rows)
      {
        foreach (DataColumn dc in dt.Columns)
        {
          // apply it to all items
          string sAttribute = dc.ToString();
          string sValue = dr[dc].ToString();
          dr[dc] = Transform(htEvaluate, sAttribute, sValue, htLookupValues, sDelimList);
        }
      }
    }

    /// <summary>
    /// Picks the rule by column name; whether that ignores case depends on the comparer htEvaluate
    /// was built with. Values of attributes with no rule pass through as they are.
    /// </summary>
    public static string Transform(Hashtable htEvaluate, string sAttribute, string sValue, Hashtable htLookupValues, string sDelimList)
    {
      if (htEvaluate.Contains(sAttribute))
      {
        return Transform(htEvaluate[sAttribute].ToString(), sAttribute, sValue, htLookupValues, sDelimList);
      }
      else
      {
        return sValue;
      }
    }

    /// <summary>
    /// Splits sValue on sDelimList, runs every item through the tokens of sEvaluate in order, each
    /// result feeding the next, and joins the items back with sDelimList. Each token must end with
    /// ';', the last one included, since a token with no ';' after it makes Substring fail and the
    /// call throw. Example: sValue b|a, delimiter | and rule toupper;sort; give B|A, then A|B after
    /// sorting. An empty sValue yields an empty string.
    /// </summary>
    public static string Transform(string sEvaluate, string sAttribute, string sValue, Hashtable htLookupValues, string sDelimList)
    {
      // eg. htValue["Added_By_MGW"] = Transform("substring(0)");
      // format: uppercase, comma, nocomma, tolower, lower, toupper, replace(No Value),  replace(",no comma)
      //         trim,truncate,left, notleft, right, notright, title.

      string strEval;
      string value;
      string strParameter = "";
      string strRetValue = "";
      string sRetValue = "";
      int iPos, iPQ, iValue;
      int iStartPos = 0;
      int foundPointer = 0;
      bool bMultivalue = true;
      bool bSortList = false;
      try
      {
        if (sValue.Contains(sDelimList))
        {
          Logger.log(4, "Transforms Transform " + sValue + " is a list delimList = " + sDelimList);
        }
        // Appending the delimiter lets every item, the last one included, end at a delimiter that
        // IndexOf can find.
        value = sValue + sDelimList;
        while (bMultivalue)
        {
          value = value.Substring(iStartPos);
          foundPointer = value.IndexOf(sDelimList);
          // strParameter keeps the untouched item; the date token parses it rather than the result
          // of earlier tokens.
          strParameter = value.Substring(0, foundPointer); // get first values
          strEval = sEvaluate;
          // eg evaluate attributes
          // eg1 comma;Firstname;2
          // eg2 nocomma
          // eg3 lookup(filename="Country.txt")

          iPos = 0;
          strRetValue = strParameter;
          // strEval is cut past each consumed token, and iPos, one past that token's ';', is both
          // the cut point and the loop bound against the shortened text.
          while (iPos < strEval.Length)
          {
            strEval = strEval.Substring(iPos);
            iPQ = strEval.IndexOf(";");

            // The tests below run in a fixed order and the first one that fits wins; several use
            // Contains, so the word may sit anywhere in the token. A token that matches no test is
            // ignored.
            Logger.log(5, "Transforms Transform token = " + strEval + " " + iPos + " " + iPQ + " " + sEvaluate.Length);

            // Get token by truncating strEval at ;
            string sToken = strEval.Substring(0, iPQ);

            // Transforms defined here.
            if (sToken.ToLower().Equals("comma"))
            {
              strRetValue = Transforms.CommaForm(strRetValue, "true");
            }
            else
            if (sToken.ToLower().Equals("date"))
            {
              DateTime buffer;
              // date writes a current-culture short date; an item that does not parse leaves the
              // result of earlier tokens.
              if (DateTime.TryParse(strParameter, out buffer))
              {
                strRetValue = buffer.ToShortDateString();
              }
              else
              {
                Logger.log(2, "Warning: Failed to parse date " + strParameter + " = " + strRetValue);
              }
            }
            else
              if (sToken.ToLower().Equals("dateepoch"))
            {
              // dateepoch reads the value as milliseconds since the Unix epoch in UTC, so 86400000
              // gives the short date one day later; a non-numeric value is left as it is.
              DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
              long lValue;
              if (Int64.TryParse(strRetValue, out lValue))
              {
                strRetValue = dt.AddMilliseconds(lValue).ToShortDateString();
              }
            }
            else
              if (sToken.ToLower().Equals("enddate"))
            {
              DateTime dtNow, dtParameter;
              if (DateTime.TryParse(strRetValue, out dtParameter))
              {
                dtNow = DateTime.Now;
                Logger.log(5, "Transforms Transform endDate " + dtParameter.ToString() + " now = " + dtNow.ToString());
                // enddate gives N for a date already past the local time now and Y otherwise; a
                // value that does not parse is left unchanged.
                if (dtParameter < dtNow)
                {
                  strRetValue = "N";
                }
                else
                {
                  strRetValue = "Y";
                }
              }
              else
              {
                // cannot convert ignore
              }
            }
            else
              if (sToken.ToLower().Equals("escape"))
            {
              // escape puts a backslash before every comma; noescape reverses this, and
              // SubstringLeft does not split at an escaped comma.
              strRetValue = Regex.Replace(strRetValue, ",", "\\,");
            }
            else
              if (sToken.Contains("left"))
            {
              // The token is left, one digit for the field, then the separator: left1, picks Ann
              // from Smith,Ann. A ';' separator is written left0;; since the five-character token
              // gets its ';' back and iPQ moves past the second ';', so that ';' is not read as an
              // empty token.
              if (sToken.Length == 5)
              {
                sToken = sToken + ";";
                iPQ++;
              }
              iValue = int.Parse(sToken.Substring(4, 1));
              strRetValue = SubstringLeft(strRetValue, iValue, sToken.Substring(5));
            }
            else
              if (sToken.ToLower().Contains("lookup"))
            {
              // The attribute name plus the token text, eg. lookup(filename=...), is the key that
              // marks its file as loaded.
              strRetValue = Lookup(sToken, htLookupValues, sAttribute, strRetValue);
            }
            else
              if (sToken.ToLower().Equals("noescape"))
            {
              strRetValue = Regex.Replace(strRetValue, "\\\\,", ",");
            }
            else
              if (sToken.ToLower().Equals("nocomma"))
            {
              strRetValue = Transforms.CommaForm(strRetValue, "false");
            }
            else
              if (sToken.ToLower().Contains("replace"))
            {
              string sValue1 = "";
              string sValue2 = "";

              // character(9) seperator 

              string seperator = "";
              // The token is replace, a separator character, the pattern, the separator, the
              // replacement and a closing separator, as replace/-/ / to turn hyphens into spaces.
              // The separator is read at index 7, so the token must start with replace. The
              // pattern and replacement go to Regex.Replace, so regex and $ syntax apply. Without
              // the closing separator the replacement is dropped and matches are removed.
              seperator = sToken.Substring(7, 1);
              sToken = sToken.Substring(8);

              // first value
              if (sToken.Contains(seperator))
              {
                sValue1 = sToken.Substring(0, sToken.IndexOf(seperator));
              }
              else
              {
                Logger.log(1, "Error: Transforms Transform replace string has no " + seperator + " separator " + sToken);
                throw new CustomException("Transforms Transform");
              }

              // second value
              if (sToken.Length > 1)
              {
                sToken = sToken.Substring(sToken.IndexOf(seperator) + 1);
                if (sToken.Contains(seperator))
                {
                  sValue2 = sToken.Substring(0, sToken.IndexOf(seperator));
                }
                else
                {
                  // leave sValue2 as ""
                }

                strRetValue = Regex.Replace(strRetValue, sValue1, sValue2);
              }
              else
              {

                Logger.log(1, "Error: Transforms Transform Malformed replace String " + strEval.Substring(0, iPQ));
                throw new CustomException("Transforms Transform");
              }
            }
            else
              if (sToken.Contains("right"))
            {
              // right takes the same form as left, with the field counted from the end through
              // SubstringRight; right0;; selects with a ';' separator.
              if (sToken.Length == 6)
              {
                sToken = sToken + ";";
                iPQ++;
              }
              iValue = int.Parse(sToken.Substring(5, 1));
              strRetValue = SubstringRight(strRetValue, iValue, sToken.Substring(6));
            }
            else
              if (sToken.Equals("sort"))
            {
              // sort only sets a flag; the joined result of all items is sorted once at the end,
              // wherever sort appears in the chain.
              bSortList = true;
            }
            else
              if (sToken.Contains("split"))
            {
              // The token is split, one digit, then the delimiter, as split1, which gives Ann for
              // Smith,Ann. SplitQuotedString keeps quoted parts whole, and an index past the last
              // part gives an empty string.
              iValue = int.Parse(sToken.Substring(5, 1));
              string[] sWords = SplitQuotedString(strRetValue, sToken.Substring(6));
              if (sWords.Length <= iValue)
              {
                strRetValue = "";
              }
              else
              {
                strRetValue = sWords[iValue];
              }
            }
            else
              if (sToken.Equals("title"))
            {
              strRetValue = Transforms.TitleCase(strRetValue);
            }
            else
              if (sToken.Equals("tolower"))
            {
              strRetValue = strRetValue.ToLower();
            }
            else
              if (sToken.Equals("toupper"))
            {
              strRetValue = strRetValue.ToUpper();
            }
            else
              if (sToken.Equals("trim"))
            {
              strRetValue = strRetValue.Trim();
            }
            else
              if (sToken.ToLower().Contains("truncate"))
            {
              // truncate is followed by the maximum length, as truncate20; shorter values are kept
              // as they are.
              iValue = int.Parse(sToken.Substring(8));
              if (strRetValue.Length > iValue)
              {
                strRetValue = strRetValue.Substring(0, iValue);
              }
            }
            iPos = iPQ + 1;
          }
          sRetValue = sRetValue + strRetValue + sDelimList;
          // Skips past the delimiter. When this reaches the end of value, the final delimiter
          // appended above has been consumed and the item loop stops.
          iStartPos = foundPointer + sDelimList.Length;
          if (iStartPos == value.Length)
          {
            bMultivalue = false;
          }
        }

        if (sRetValue.Length > 0)
        {
          // Removes the trailing delimiter added after the last item.
          sRetValue = sRetValue.Substring(0, sRetValue.Length - sDelimList.Length);
          if (bSortList)
          {
            sRetValue = Transforms.SortList(sRetValue, sDelimList);
          }
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: Transforms Transform " + e.Message);
        Logger.log(2, e.StackTrace);
        throw new CustomException("Transforms Transform");
      }

      // strParameter here holds only the last item.
      Logger.log(5, "Transforms Transform " + sAttribute + " value = " + strParameter + " Transform = " + sEvaluate + " return = " + sRetValue);
      return sRetValue;
    }

    /// <summary>
    /// Splits before the first run of digits: abc123def gives abc and 123def, and 123abc gives an
    /// empty string and 123abc. Input with no digit comes back as a one-element array. The .NET \d
    /// class also matches non-ASCII decimal digits.
    /// </summary>
    public static string[] SplitNumeric(string strValue)
    {
      // split eg ValueLetter (123)abc
      int iPos;
      Regex r = new Regex(@"\d+");
      Match m = r.Match(strValue);

      if (m.Success) // number is present
      {
        string[] retValue = new string[2];
        iPos = int.Parse(m.Index.ToString());
        retValue[0] = strValue.Substring(0, iPos);
        retValue[1] = strValue.Substring(iPos);
        return retValue;
      }
      else
      {
        string[] retValue = new string[1];
        retValue[0] = strValue;
        return retValue;
      }
    }

    /// <summary>
    /// Takes the candidate from htTable under sNewAttribute and merges it by the rules of the
    /// string overload; without that key the old value is returned as it is.
    /// </summary>
    public static string UpdateBlankValue(string sOldValue, Hashtable htTable, string sNewAttribute, string sAttribute)
    {
      string sRetValue;
      if (htTable.ContainsKey(sNewAttribute))
      {
        sRetValue = UpdateBlankValue(sOldValue, htTable[sNewAttribute].ToString(), sAttribute);
      }
      else
      {
        Logger.log(5, "AMXlib UpdateBlankValue " + sAttribute + " return =");
        sRetValue = sOldValue;
      }
      return sRetValue;
    }

    /// <summary>
    /// Null or empty counts as blank. A blank new value keeps the old one, a blank old value takes
    /// the new one, and values equal ignoring case take the new spelling: Ann and ANN give ANN. Two
    /// different non-blank values are logged as an error and give an empty string, not either
    /// value.
    /// </summary>
    public static string UpdateBlankValue(string sOldValue, string sNewValue, string sAttribute)
    {
      // if value in record is blank replace with value from other

      string sRetValue = "";
      if (string.IsNullOrEmpty(sNewValue))
      {
        if (string.IsNullOrEmpty(sOldValue))
        {
          sRetValue = "";
        }
        else
        {
          sRetValue = sOldValue;
        }
      }
      else
      {
        if (string.IsNullOrEmpty(sOldValue))
        {
          sRetValue = sNewValue;
        }
        else if (sOldValue.Equals(sNewValue, StringComparison.OrdinalIgnoreCase))
        {
          sRetValue = sNewValue;
        }
        else
        {
          Logger.log(1, "Error: AMXlib UpdateBlankValue inconsistent update of " + sAttribute + " existing value=" + sOldValue + " new value=" + sNewValue);
        }
      }
      Logger.log(5, "AMXlib UpdateBlankValue " + sAttribute + " return = " + sRetValue);
      return sRetValue;
    }

    /// <summary>
    /// arManagerID and arManagerJoin are parallel: entry i pairs a manager ID column with the
    /// column holding a person's own ID. The first pass gathers the lowercased values of all
    /// manager ID columns into one set shared by every pair. The second pass marks a row IsaManager
    /// when any of its join columns holds a value from that set, otherwise NotaManager: a row with
    /// manager ID E7 makes the row whose join column holds e7 a manager. The result is always 0.
    /// </summary>
    public static int UpdateIsaManager(DataTable dtID, ArrayList arManagerID, ArrayList arManagerJoin, string sIsaManager, string sIsaManagerEvaluate, string sDisplayName)
    {
      // ensure all employess are recorded as manager and Not a manager from the manager mapping
      // IsaManager = NotaManager;

      int iRetValue = 0;
      string strManagerAttributes;
      string strJoin;
      Hashtable htManager = new Hashtable();
      // Case-insensitive and created once per call, so a lookup file named in the evaluate rule
      // loads at most once per call.
      Hashtable htTransforms = new Hashtable(StringComparer.InvariantCultureIgnoreCase); ;

      if (sIsaManager.Length == 0)
      {
        Logger.log(2, "Transform UpdateIsaManager IsaManager attribute flag not defined. Update skipped");
        return 0;
      }
      Logger.log(2, "Transform UpdateIsaManager managerID found " + arManagerID.Count + " records");
      // Entries of arManagerJoin are read by the index of arManagerID, so the join list needs at
      // least as many entries.
      if (arManagerJoin.Count == 0)
      {
        Logger.log(1, "Error: Transform UpdateIsaManager IsaManager attribute flag is defined but managerJoin and/or managerID are null");
        throw new CustomException("Transform UpdateIsaManager");
      }
      if (arManagerID.Count == 0)
      {
        Logger.log(1, "Error: Transform UpdateIsaManager IsaManager attribute flag defined but managerID null");
        throw new CustomException("Transform UpdateIsaManager");
      }

      // get all managers
      for (int i = 0; i < arManagerID.Count; i++)
      {
        strManagerAttributes = arManagerID[i].ToString();
        strJoin = arManagerJoin[i].ToString();

        Logger.log(5, "Transform UpdateIsaManager attribute " + sIsaManager + " updated with managerID = " + strManagerAttributes + " managerJoin = " + strJoin);

        foreach (DataRow dr in dtID.Rows)
        {
          string strDisplayName = dr[sDisplayName].ToString();
          if (strManagerAttributes.Length > 0 && strJoin.Length > 0)
          {
            // Blank manager IDs are not gathered, and pairs with an empty column name are passed
            // over in this pass.
            if (!dr[strManagerAttributes].ToString().Equals(""))
            {
              Logger.log(3, "Transform UpdateIsaManager Manager of " + strDisplayName + " found " + strManagerAttributes + " = " + dr[strManagerAttributes]);

              if (!htManager.Contains(dr[strManagerAttributes].ToString().ToLower()))
              {
                htManager.Add(dr[strManagerAttributes].ToString().ToLower(), "");
              }
            }
          }
        }
      }

      // Replace manager IDs with transforms
      Logger.log(3, "Transform UpdateIsaManager Transform " + sIsaManager + " with " + sIsaManagerEvaluate);
      foreach (DataRow dr in dtID.Rows)
      {
        string sValue = "NotaManager";
        string sIdentifier = dr[sDisplayName].ToString();
        for (int i = 0; i < arManagerID.Count; i++)
        {
          strManagerAttributes = arManagerID[i].ToString();
          strJoin = arManagerJoin[i].ToString();
          if (htManager.Contains(dr[strJoin].ToString().ToLower()))
          {
            sValue = "IsaManager";
          }
        }

        if (sIsaManagerEvaluate.Length > 0)
        {
          // The result is appended to the cell's existing text rather than replacing it: an
          // existing x becomes xIsaManager. Transform splits the flag on the first entry of
          // Transaction.delimList.
          dr[sIsaManager] = dr[sIsaManager] + Transforms.Transform(sIsaManagerEvaluate, sIsaManager, sValue, htTransforms, Transaction.delimList[0]);
        }
        else
        {
          dr[sIsaManager] = dr[sIsaManager] + sValue;
        }
        Logger.log(3, "Transform UpdateIsaManager " + sIdentifier + " Updated " + sIsaManager + " = " + dr[sIsaManager]);
      }

      return iRetValue;
    }

    /// <summary>
    /// For each ID/join pair and each row with a manager ID, finds the row in the same table whose
    /// join column equals that ID. It copies that row's sManagerName column into
    /// sManagerNameAttribute and its sManagerMail column into sManagerMailAttribute. Each copy runs
    /// only when both of its names are set, and no match or several matches are logged and skipped.
    /// A later pair that also matches overwrites what an earlier pair wrote; the result is always
    /// 0.
    /// </summary>
    public static int UpdateManager(DataTable dtID, ArrayList arManagerID, ArrayList arManagerJoin, string sManagerName, string sManagerNameAttribute, string sManagerMail, string sManagerMailAttribute, string sDisplayName)
    {
      // update manager as a separate item so cloud Manager does not need management

      int iRetValue = 0;
      bool bManagerName = false;
      bool bManagerMail = false;
      string strManagerAttributes;
      string sJoin;
      string strSearch;

      // With no ID pairs the update is skipped rather than failed.
      if (arManagerID.Count == 0)
      {
        Logger.log(2, "Transform UpdateManager ManagerID flag not defined. Update skipped");
        return 0;
      }
      Logger.log(2, "Transform UpdateManager managerID found " + arManagerID.Count + " records");
      if (arManagerJoin.Count == 0)
      {
        Logger.log(1, "Error: Transform UpdateManager IsaManager attribute flag defined managerJoin null");
        throw new CustomException("Transform UpdateManager");
      }

      if (sManagerName.Length > 0 && sManagerNameAttribute.Length > 0)
      {
        bManagerName = true;
        Logger.log(3, "Transform UpdateManager Name " + sManagerName + " Name Attribute " + sManagerNameAttribute);
      }
      else
      {
        Logger.log(3, "Transform UpdateManager Manager Name not updated");
      }

      if (sManagerMail.Length > 0 && sManagerMailAttribute.Length > 0)
      {
        bManagerMail = true;
      }
      else
      {
        Logger.log(3, "Transform UpdateManager Manager Mail not updated");
      }

      for (int i = 0; i < arManagerID.Count; i++)
      {
        strManagerAttributes = arManagerID[i].ToString();
        sJoin = arManagerJoin[i].ToString();

        Logger.log(5, "Transform UpdateManager updated with managerID = " + strManagerAttributes + " managerJoin = " + sJoin);
        foreach (DataRow dr in dtID.Rows)
        {
          string sIdentifier = dr[sDisplayName].ToString();
          Logger.log(3, "Transform UpdateManager Manager of " + sIdentifier);

          if (strManagerAttributes.Length > 0 && sJoin.Length > 0)
          {
            if (dr[strManagerAttributes].ToString().Length > 0)
            {
              Logger.log(3, "Transform UpdateManager Manager of " + sIdentifier + " found " + strManagerAttributes + " = " + dr[strManagerAttributes]);

              // Single quotes in the ID are doubled for the Select filter, as in CopyAttribute.
              strSearch = sJoin + "='" + dr[strManagerAttributes].ToString().Replace("'", "''") + "'";
              DataRow[] manager = dtID.Select(strSearch);
              if (manager.Length == 0)
              {
                Logger.log(2, "Error: Transform UpdateManager cannot find " + strSearch);
              }
              else if (manager.Length == 1)
              {
                if (bManagerName)
                {
                  dr[sManagerNameAttribute] = manager[0][sManagerName];
                  Logger.log(5, "Transform UpdateManager Manager of " + sIdentifier + " " + sManagerNameAttribute + " with " + manager[0][sManagerName]);
                }
                if (bManagerMail)
                {
                  dr[sManagerMailAttribute] = manager[0][sManagerMail];
                  Logger.log(5, "Transform UpdateManager Manager of " + sIdentifier + " " + sManagerMailAttribute + " with " + manager[0][sManagerMail]);
                }
              }
              else
              {
                Logger.log(2, "Error: Transform UpdateManager multiple records for " + strSearch);
              }
            }
            else
            {
              Logger.log(3, "Transform UpdateManager " + sIdentifier + " has blank managerID");
            }
          }
        }
      }
      return iRetValue;
    }

    /// <summary>
    /// Keeps the two lists parallel by adding to both or neither. Only the ID is checked, so the
    /// same ID with another join keeps the first join. Returns 1 when a pair was added and 0 for an
    /// empty ID or one already present.
    /// </summary>
    public static int UpdateManagerArrays(ref ArrayList arManagerID, string sManagerID, ref ArrayList arManagerJoin, string sManagerJoin)
    {
      // Add the ManagerID and Join to Array if it is not already in the array
      int iRetValue = 0;
      if (!String.IsNullOrEmpty(sManagerID))
      {
        if (arManagerID.Contains(sManagerID))
        {
          // Previously addded forget about it
        }
        else
        {
          // Add new value
          arManagerID.Add(sManagerID);
          arManagerJoin.Add(sManagerJoin);
          Logger.log(5, "Transforms UpdateManagerArrays managerID " + sManagerID + " managerJoin " + sManagerJoin);
          iRetValue = 1;
        }
      }
      return iRetValue;
    }
  }
}
