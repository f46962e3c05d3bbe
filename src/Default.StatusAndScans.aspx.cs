/*
 * Lists records from three tables, vx, is and vnu, in GridView1 to GridView3, and lets the user
 * download a stored scan for a picked row. DropDownList3_SelectedIndexChanged reads the user's
 * login9 row, a parent login9 row and a rekv number into session keys. It then replaces the SELECT
 * text of SqlDataSource1 to SqlDataSource3 according to the DropDownList3 value and whether the
 * user is narrowed, and rebinds the grids. Pick stores the picked row's command argument in
 * Session["nfnf"], and the three SaveFile handlers read it to find the matching row in fotvx,
 * fotis or fotvnu. Each SaveFile handler first reads the fstream flag from nast to choose between
 * file-stream tables and an inline byte column. Every database call uses the connection string
 * named DefaultConnection, found through GetConnectionStringByName.
 */
using System;
using System.Configuration;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using Microsoft.VisualBasic;


public partial class _Default : System.Web.UI.Page
{
    /// <summary>
    /// Runs when the DropDownList3 value changes. It runs three queries on one connection in a
    /// fixed order, because the second query's key comes from the first. It then picks one of eight
    /// prepared SELECT texts for each data source (four filter values, each narrowed or not) and
    /// rebinds the grids. A DropDownList3 value other than the four tested leaves the
    /// SelectCommands as they were, but the grids are still rebound.
    /// </summary>
    protected void DropDownList3_SelectedIndexChanged(object sender, EventArgs e)
    {
        // departmentKey keeps this default if the user has no login9 row. The parent lookup below
        // then searches for that literal key.
        String departmentKey = "не задан";
        // narrowed defaults to true, so an unknown user gets the narrowed queries that match only
        // their own assignments.
        bool narrowed = true;
        // baas is reset to the decimal 1 on every change. A DropDownList2 value with no rekv row
        // therefore yields 1, not the number from an earlier selection. serr is cleared here and
        // not set again in this method.
        Session["baas"] = 1m; Session["serr"] = "";
        using (SqlConnection connection = new SqlConnection(
                       GetConnectionStringByName("DefaultConnection")))
        {
            SqlCommand command =
                new SqlCommand("SELECT parent, viv FROM login9 where text = @text;", connection);
            // Convert.ToString turns a missing Session["usverr"] into an empty string, so the
            // query then looks for a login9 row with empty text.
            command.Parameters.AddWithValue("@text", Convert.ToString(Session["usverr"]));
            connection.Open();
            // The three readers run one after another on the same connection. Each must be closed
            // before the next ExecuteReader, because a SqlConnection allows only one open reader
            // unless multiple active result sets are enabled.
            SqlDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
                while (reader.Read())
                {

                    // Console output goes to the server process, not to the browser, so these
                    // WriteLine calls do not change the page.
                    Console.WriteLine(reader.GetString(0) + "\t" + reader.GetBoolean(1));
                    // With several login9 rows for the same text, the last row read wins for aab,
                    // departmentKey, narrowed and vivas.
                    Session["aab"] = reader.GetString(0); departmentKey = reader.GetString(0);
                    narrowed = reader.GetBoolean(1);
                    // vivas mirrors narrowed in the session. When no login9 row is found, aab and
                    // vivas keep whatever values an earlier request left.
                    Session["vivas"] = reader.GetBoolean(1);
                }

            else Console.WriteLine("No rows found.");
            reader.Close();
            // Finds the login9 row whose key equals the user's parent value and whose own parent
            // is '0_'. Its text goes into Session["aad"]. With no such row, aad is not touched and
            // keeps its earlier value; with several rows, the last one read wins.
            command =
                new SqlCommand("SELECT text, parent FROM login9 where [key] = @key and parent = '0_' ;", connection);
            command.Parameters.AddWithValue("@key", departmentKey);
            reader = command.ExecuteReader();
            if (reader.HasRows)
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetString(0) + "\t" + reader.GetString(1));
                    Session["aad"] = reader.GetString(0);
                }

            else Console.WriteLine("No rows found.");
            reader.Close();

            // Finds the rekv number for the DropDownList2 value and stores it in Session["baas"]
            // as a decimal. With several rows the last one wins; with none, baas stays 1.
            command =
                new SqlCommand("SELECT nn FROM rekv where naim=@naim;", connection);
            command.Parameters.AddWithValue("@naim", DropDownList2.SelectedValue);
            reader = command.ExecuteReader();
            if (reader.HasRows)
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetDecimal(0));
                    Session["baas"] = reader.GetDecimal(0);
                }

            else Console.WriteLine("No rows found.");
            reader.Close();
            // The SelectCommand strings set below do not run on this connection. The data sources
            // run them when the grids bind, so closing here does not affect them.
            connection.Close();

            // Each branch sets command text only, and this method adds no values for @bassa, @uusa
            // or @adda. Those come from the parameters the data sources already carry. In every
            // query, style 104 in CONVERT formats a date as dd.mm.yyyy. nmm turns nmestonah into
            // an int: '12' becomes 12, while '1.5' passes ISNUMERIC but fails the character test,
            // so '' is converted and SQL Server yields 0.
            if (DropDownList3.SelectedValue == "Все")
            {
                if (narrowed == false)
                {
                    // Not narrowed: every row of the organisation given by @bassa is returned. vx
                    // sorts by nom with the newest number first, while is and vnu sort by nomis.
                    SqlDataSource1.SelectCommand =
                        "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand =
                        "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand =
                        "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    // Narrowed: a row must also have one of pop1 to pop5 equal to @uusa or to
                    // @adda, so ten comparisons are joined with OR. The same block appears in
                    // every narrowed query below and has to be changed in all of them if these
                    // columns change.
                    SqlDataSource1.SelectCommand =
                        "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand =
                        "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand =
                        "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }

            // Keeps rows whose completion column is an empty string: dsnk0 for vx, datisp0 for is
            // and vnu. A NULL in that column fails both = '' and <> '', so such a row shows under
            // neither this filter nor the "Исполненные" one.
            if (DropDownList3.SelectedValue == "Не исполненные")
            {
                if (narrowed == false)
                {
                    SqlDataSource1.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]='' and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]='' and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]='' and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    SqlDataSource1.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }

            // Keeps rows whose control flag equals 1. The flag is ktr in vx and kon in is and vnu.
            if (DropDownList3.SelectedValue == "На контроле")
            {
                if (narrowed == false)
                {
                    SqlDataSource1.SelectCommand =
                "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [ktr]=1 and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [kon]=1 and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [kon]=1 and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    SqlDataSource1.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [ktr]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [kon]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [kon]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }

            // The mirror of the "Не исполненные" branch: a non-empty dsnk0 or datisp0 selects the
            // row.
            if (DropDownList3.SelectedValue == "Исполненные")
            {
                if (narrowed == false)
                {
                    SqlDataSource1.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]<>'' and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]<>'' and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]<>'' and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    SqlDataSource1.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand =
                    "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
        }
        // Rebinding right after the commands change makes the grids run the new text in this
        // request. The chosen filter value is then kept in Session["filter"].
        GridView1.DataBind(); GridView2.DataBind(); GridView3.DataBind();
        Session["filter"] = DropDownList3.SelectedValue;
    }

    /// <summary>
    /// Returns the named connection string from the connectionStrings section, or null when the
    /// name is absent. With null, every handler here fails when it opens its connection.
    /// </summary>
    private static string GetConnectionStringByName(string name)
    {
        // Assume failure.
        string returnValue = null;

        // Look for the name in the connectionStrings section.
        ConnectionStringSettings settings =
            ConfigurationManager.ConnectionStrings[name];

        // If found, return the connection string.
        if (settings != null)
            returnValue = settings.ConnectionString;

        return returnValue;
    }

    /// <summary>
    /// A row picked in GridView1, GridView2 or GridView3 is shown as selected and gives its document number,
    /// as the grid showed it, to the download handlers below.
    /// </summary>
    protected void Pick(object sender, CommandEventArgs e)
    {
        // sender is a control inside a grid row. Its NamingContainer is the GridViewRow, and the
        // row's NamingContainer is the GridView, so one handler serves all three grids.
        GridViewRow row = (GridViewRow)((Control)sender).NamingContainer;
        ((GridView)row.NamingContainer).SelectedIndex = row.RowIndex;
        // CommandArgument is stored as the object it is. The download handlers later turn it into
        // SQL text with Conversion.Str.
        Session["nfnf"] = e.CommandArgument;
    }

    /// <summary>
    /// Sends the scan for the incoming record whose key is in Session["nfnf"]. The "fstream" flag
    /// in nast picks the storage: file-stream rows in phvx, looked up by file name, or the foto0
    /// column of fotvx. If several nast rows exist, the last one read decides. Before any row is
    /// picked, nothing is sent and the page is shown again.
    /// </summary>
    protected void SaveFileFSFile(object sender, System.EventArgs e)
    {
        // nunu is set to 1 before the null check, so it is set even when no row has been picked.
        Session["nunu"] = 1;
        if (Session["nfnf"] == null) return;
        // fs stays false when nast is empty, and false selects the inline foto0 path.
        bool fs = false;
        using (SqlConnection connection = new SqlConnection(
                     GetConnectionStringByName("DefaultConnection")))
        {
            // Every nast row is read, and the fstream of the last one decides the path.
            SqlCommand command =
                new SqlCommand("SELECT fstream FROM nast;", connection);
            connection.Open();
            SqlDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetBoolean(0));
                    fs = reader.GetBoolean(0);
                }
            }
            else
                Console.WriteLine("No rows found.");
            reader.Close();

            // The file-stream path takes two steps: first the stored file name from fotvx.put,
            // then the bytes from phvx by that name.
            if (fs == true)
            {
                // Conversion.Str writes a positive number with a leading space, as in ' 15', which
                // SQL reads as 15 after the equals sign.
                command = new SqlCommand("SELECT put FROM fotvx where dopn = " + Conversion.Str(Session["nfnf"]) + ";", connection);
                reader = command.ExecuteReader();
                // If no fotvx row exists, fn stays empty and the phvx lookup searches for an empty
                // name. With several fotvx rows, the last put wins.
                string fn = "";
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        fn = reader.GetString(0);
                    }
                }
                else
                    Console.WriteLine("No records returned.");
                reader.Close();

                command = new SqlCommand("SELECT file_stream, name FROM phvx where name = @name;", connection);
                command.Parameters.AddWithValue("@name", fn);
                reader = command.ExecuteReader();
                // The first row with a non-null file_stream is sent. Response.End stops the
                // request there, so later rows are never written. Rows with a null stream are only
                // logged to the console.
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        fn = reader.GetString(1);
                        if (reader.IsDBNull(0))
                        {
                            Console.WriteLine("{0} is unavailable.", fn);
                        }
                        else

                        {
                            // Clear discards any page output already buffered, so the download
                            // body holds only the file bytes. Buffer keeps the output in memory
                            // until End flushes it.
                            Response.Clear();
                            Response.Buffer = true;
                            Response.ContentType = "application/octet-stream";
                            // The quoted filename is the plain fallback. filename* carries the
                            // same name UTF-8 percent-encoded by Uri.EscapeDataString, so names
                            // with non-ASCII letters such as Cyrillic survive in clients that read
                            // that parameter.
                            Response.AddHeader("content-disposition", "attachment;filename=\"" + fn + "\";filename*=UTF-8''" + Uri.EscapeDataString(fn));
                            // An empty Charset leaves the charset out of the Content-Type header,
                            // which suits binary content.
                            Response.Charset = "";
                            // NoCache tells browsers and proxies not to keep a copy of the file.
                            Response.Cache.SetCacheability(HttpCacheability.NoCache);
                            // GetSqlBinary(0).Value loads the whole column into one byte array
                            // before writing, so memory use grows with the file size.
                            Response.BinaryWrite(reader.GetSqlBinary(0).Value);
                            Response.End();
                        }
                    }
                }
                else
                    Console.WriteLine("No records returned.");
                reader.Close();
            }
            else
            {

                // On the inline path, the bytes and the file name come from the same fotvx row:
                // foto0 holds the bytes and put holds the name.
                command = new SqlCommand("SELECT foto0, put FROM fotvx where dopn = " + Conversion.Str(Session["nfnf"]) + ";", connection);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        string fn = reader.GetString(1);
                        // As on the other path, the first row with a non-null foto0 ends the
                        // response. If every row is null or none exists, the method returns and
                        // the page renders normally after the postback.
                        if (reader.IsDBNull(0))
                        {
                            Console.WriteLine("{0} is unavailable.", fn);
                        }
                        else

                        {
                            Response.Clear();
                            Response.Buffer = true;
                            Response.ContentType = "application/octet-stream";
                            Response.AddHeader("content-disposition", "attachment;filename=\"" + fn + "\";filename*=UTF-8''" + Uri.EscapeDataString(fn));
                            Response.Charset = "";
                            Response.Cache.SetCacheability(HttpCacheability.NoCache);
                            Response.BinaryWrite(reader.GetSqlBinary(0).Value);
                            Response.End();
                        }
                    }
                }
                else
                    Console.WriteLine("No records returned.");
                reader.Close();
            }

            // Reached only when nothing was sent, because Response.End ends the request earlier.
            connection.Close();

        }
    }


    /// <summary>
    /// The same two-path download as SaveFileFSFile, for the record in Session["nfnf"]. It uses
    /// fotis for names or inline bytes and phis for file-stream bytes. The nast flag is read the
    /// same way, the last row deciding, and without a picked row the method returns at once.
    /// </summary>
    protected void SaveFileFS1File(object sender, System.EventArgs e)
    {
        Session["nunu"] = 1;
        if (Session["nfnf"] == null) return;
        bool fs = false;
        using (SqlConnection connection = new SqlConnection(
                     GetConnectionStringByName("DefaultConnection")))
        {
            SqlCommand command =
                new SqlCommand("SELECT fstream FROM nast;", connection);
            connection.Open();
            SqlDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetBoolean(0));
                    fs = reader.GetBoolean(0);
                }
            }
            else
                Console.WriteLine("No rows found.");
            reader.Close();

            if (fs == true)
            {
                // On the file-stream path, fotis.put must equal phis.name for the byte lookup to
                // find anything. With several fotis rows for one dopn, the last put read is the
                // one used.
                command = new SqlCommand("SELECT put FROM fotis where dopn = " + Conversion.Str(Session["nfnf"]) + ";", connection);
                reader = command.ExecuteReader();
                string fn = "";
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        fn = reader.GetString(0);
                    }
                }
                else
                    Console.WriteLine("No records returned.");
                reader.Close();

                command = new SqlCommand("SELECT file_stream, name FROM phis where name = @name;", connection);
                command.Parameters.AddWithValue("@name", fn);
                // As above, only the first phis row with a non-null file_stream is written before
                // Response.End stops the request.
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        fn = reader.GetString(1);
                        if (reader.IsDBNull(0))
                        {
                            Console.WriteLine("{0} is unavailable.", fn);
                        }
                        else

                        {
                            Response.Clear();
                            Response.Buffer = true;
                            Response.ContentType = "application/octet-stream";
                            Response.AddHeader("content-disposition", "attachment;filename=\"" + fn + "\";filename*=UTF-8''" + Uri.EscapeDataString(fn));
                            Response.Charset = "";
                            Response.Cache.SetCacheability(HttpCacheability.NoCache);
                            Response.BinaryWrite(reader.GetSqlBinary(0).Value);
                            Response.End();
                        }
                    }
                }
                else
                    Console.WriteLine("No records returned.");
                reader.Close();
            }
            else
            {

                // The inline path reads foto0 and put from fotis in one query, so name and bytes
                // always come from the same row.
                command = new SqlCommand("SELECT foto0, put FROM fotis where dopn = " + Conversion.Str(Session["nfnf"]) + ";", connection);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        string fn = reader.GetString(1);
                        if (reader.IsDBNull(0))
                        {
                            Console.WriteLine("{0} is unavailable.", fn);
                        }
                        else

                        {
                            Response.Clear();
                            Response.Buffer = true;
                            Response.ContentType = "application/octet-stream";
                            Response.AddHeader("content-disposition", "attachment;filename=\"" + fn + "\";filename*=UTF-8''" + Uri.EscapeDataString(fn));
                            Response.Charset = "";
                            Response.Cache.SetCacheability(HttpCacheability.NoCache);
                            Response.BinaryWrite(reader.GetSqlBinary(0).Value);
                            Response.End();
                        }
                    }
                }
                else
                    Console.WriteLine("No records returned.");
                reader.Close();
            }

            // Reached only when no file was written, for example when every matching row held a
            // null.
            connection.Close();

        }
    }



    /// <summary>
    /// The same handler again, for fotvnu and phvn. Only the table names differ, so a change to the
    /// response headers or the lookup order has to be made in all three download handlers.
    /// </summary>
    protected void SaveFileFS2File(object sender, System.EventArgs e)
    {
        Session["nunu"] = 1;
        if (Session["nfnf"] == null) return;
        bool fs = false;
        using (SqlConnection connection = new SqlConnection(
                     GetConnectionStringByName("DefaultConnection")))
        {
            SqlCommand command =
                new SqlCommand("SELECT fstream FROM nast;", connection);
            connection.Open();
            SqlDataReader reader = command.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetBoolean(0));
                    fs = reader.GetBoolean(0);
                }
            }
            else
                Console.WriteLine("No rows found.");
            reader.Close();

            if (fs == true)
            {
                // Whatever Pick last stored is used here, whichever grid it came from, and is
                // looked up in fotvnu.
                command = new SqlCommand("SELECT put FROM fotvnu where dopn = " + Conversion.Str(Session["nfnf"]) + ";", connection);
                reader = command.ExecuteReader();
                string fn = "";
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        fn = reader.GetString(0);
                    }
                }
                else
                    Console.WriteLine("No records returned.");
                reader.Close();

                // phvn is matched by the name taken from fotvnu.put. An empty fn, left by a
                // missing fotvnu row, matches only a phvn row with an empty name.
                command = new SqlCommand("SELECT file_stream, name FROM phvn where name = @name;", connection);
                command.Parameters.AddWithValue("@name", fn);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        fn = reader.GetString(1);
                        if (reader.IsDBNull(0))
                        {
                            Console.WriteLine("{0} is unavailable.", fn);
                        }
                        else

                        {
                            Response.Clear();
                            Response.Buffer = true;
                            Response.ContentType = "application/octet-stream";
                            Response.AddHeader("content-disposition", "attachment;filename=\"" + fn + "\";filename*=UTF-8''" + Uri.EscapeDataString(fn));
                            Response.Charset = "";
                            Response.Cache.SetCacheability(HttpCacheability.NoCache);
                            Response.BinaryWrite(reader.GetSqlBinary(0).Value);
                            Response.End();
                        }
                    }
                }
                else
                    Console.WriteLine("No records returned.");
                reader.Close();
            }
            else
            {

                // The inline path reads foto0 and put from fotvnu together. The first row whose
                // foto0 is not null is sent, and Response.End stops the request there.
                command = new SqlCommand("SELECT foto0, put FROM fotvnu where dopn = " + Conversion.Str(Session["nfnf"]) + ";", connection);
                reader = command.ExecuteReader();
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        string fn = reader.GetString(1);
                        if (reader.IsDBNull(0))
                        {
                            Console.WriteLine("{0} is unavailable.", fn);
                        }
                        else

                        {
                            Response.Clear();
                            Response.Buffer = true;
                            Response.ContentType = "application/octet-stream";
                            Response.AddHeader("content-disposition", "attachment;filename=\"" + fn + "\";filename*=UTF-8''" + Uri.EscapeDataString(fn));
                            Response.Charset = "";
                            Response.Cache.SetCacheability(HttpCacheability.NoCache);
                            Response.BinaryWrite(reader.GetSqlBinary(0).Value);
                            Response.End();
                        }
                    }
                }
                else
                    Console.WriteLine("No records returned.");
                reader.Close();
            }

            // Reached only when no scan was sent. The page then renders as after any other
            // postback, with the picked row still in Session["nfnf"].
            connection.Close();

        }
    }
}
