/*
 * Switches the page between three document lists when the document-kind list changes. It shows one
 * grid and resets several session values. Then it reads the current user's login9 row, the
 * top-level login9 row under the user's parent key, and a number from rekv for the name chosen in
 * DropDownList2. It rewrites the SELECT of all three data sources from the status filter in
 * DropDownList3 and the user's viv flag. The queries run in a fixed order on one connection,
 * because the second is keyed on the parent value found by the first. Results reach the rest of
 * the page through session keys, and the final rebinding applies the new SelectCommands.
 */
using Microsoft.VisualBasic;
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;
using System.Data.SqlClient;
using System.Web.Configuration;

public partial class _Default : System.Web.UI.Page
{
    /// <summary>
    /// Chooses the visible grid and rebuilds the grids' queries. It stores the user's parent key
    /// (aab), top-level text (aad), viv flag (vivas) and rekv number (baas) in session, then
    /// rebinds GridView1 to GridView3.
    /// </summary>
    protected void DropDownList1_SelectedIndexChanged(object sender, EventArgs e)
    {
        // nini is zeroed here and again at the end, so it already reads 0 if a query below throws
        // before the method finishes.
        Session["nini"] = 0;

        // The three checks are independent. A value that matches none of them leaves every grid's
        // visibility as it was before.
        if (DropDownList1.SelectedValue == "Входящие")
        {
            GridView1.Visible = true;
            GridView2.Visible = false;
            GridView3.Visible = false;
        }

        if (DropDownList1.SelectedValue == "Исходящие")
        {
            GridView1.Visible = false;
            GridView2.Visible = true;
            GridView3.Visible = false;
        }

        if (DropDownList1.SelectedValue == "Внутренние")
        {
            GridView1.Visible = false;
            GridView2.Visible = false;
            GridView3.Visible = true;
        }

        // These session values are reset on every kind change, whatever the lookups below find.
        Session["sese"] = "";
        Session["dese"] = 1;
        Session["serr"] = "";

        // Panel3 is always the one shown after a kind change, and Panels 4 to 6 are hidden.
        Panel3.Visible = true;
        Panel4.Visible = false;
        Panel5.Visible = false;
        Panel6.Visible = false;

        // This default stays as the lookup key for the second query when login9 has no row for the
        // user.
        string departmentKey = "не задан";
        bool narrowed = true;
        // This is a boxed decimal 1, and it stays in session when rekv has no row for the chosen
        // name. Readers of baas must unbox it as decimal.
        Session["baas"] = 1m;
        // One connection is opened once and shared by the three lookups, then disposed in the
        // finally block.
        SqlConnection connection = new SqlConnection(GetConnectionStringByName("DefaultConnection"));

        try
        {
            SqlCommand command = new SqlCommand("SELECT parent, viv FROM login9 where text = @text;", connection);
            // Convert.ToString turns a missing usverr session value into an empty string, so the
            // query still runs, matching rows whose text is ''.
            command.Parameters.AddWithValue("@text", Convert.ToString(Session["usverr"]));

            connection.Open();
            SqlDataReader reader = command.ExecuteReader();

            // With no row, aab and vivas are not touched and keep whatever an earlier request
            // stored in them.
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    // Console output goes to the host process's console, not into the page.
                    Console.WriteLine(reader.GetString(0) + "\t" + reader.GetBoolean(1).ToString());
                    Session["aab"] = reader.GetString(0);
                    departmentKey = reader.GetString(0);
                    // GetString and GetBoolean throw on a NULL column value. The finally block
                    // then disposes the connection, but the grids are not rebound.
                    narrowed = reader.GetBoolean(1);
                    Session["vivas"] = reader.GetBoolean(1);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }

            // The reader must be closed before the next ExecuteReader on the same connection,
            // which allows only one open reader unless multiple active result sets are enabled.
            reader.Close();

            // If the first query found no row, departmentKey is still "не задан" and is used as the
            // key here. With several matching rows, only the last row read is kept, in both the
            // variable and the session.
            command = new SqlCommand("SELECT text, parent FROM login9 where [key] = @key and parent = '0_' ;", connection);
            command.Parameters.AddWithValue("@key", departmentKey);
            reader = command.ExecuteReader();

            // When no row is found, aad keeps its earlier session value. When several rows are
            // found, the text of the last one read is kept.
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetString(0) + "\t" + reader.GetString(1));
                    Session["aad"] = reader.GetString(0);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }

            reader.Close();
            command = new SqlCommand("SELECT nn FROM rekv where naim=@naim;", connection);
            // This looks up nn for the name chosen in DropDownList2. With several rows the last
            // one read wins, and with none baas stays at 1m.
            command.Parameters.AddWithValue("@naim", DropDownList2.SelectedValue ?? "");
            reader = command.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Console.WriteLine(reader.GetDecimal(0));
                    Session["baas"] = reader.GetDecimal(0);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }

            reader.Close();
            // The lookup connection is closed before the queries are built. The SqlDataSources
            // open their own connections when the grids bind.
            connection.Close();

            // The four status filters each set all three SelectCommands. A DropDownList3 value
            // matching none of them leaves the SelectCommands unchanged. The @bassa, @uusa and
            // @adda parameters are not set in this method.
            if (DropDownList3.SelectedValue == "Все")
            {
                // narrowed starts true and stays true when login9 has no row for the user, so an
                // unknown user falls into the branches that filter by assignment (@uusa/@adda)
                // rather than seeing the whole organisation.
                if (narrowed == false)
                {
                    // Style 104 formats the dates as dd.mm.yyyy. nmm converts nmestonah to int
                    // only when it is numeric and holds nothing but digits, signs and spaces. For
                    // example, '12' gives 12, while '1.5' passes ISNUMERIC but fails the LIKE
                    // test, so '' is converted, giving 0. vx is ordered by nom and formats dkk0.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [org]= @bassa ORDER BY nom DESC";
                    // Unlike vx, the is and vnu queries format dsk0 as dsk and order by nomis,
                    // newest first.
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    // A row is kept only if at least one of pop1 to pop5 equals @uusa or @adda, so
                    // a user sees documents assigned to either value.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }

            if (DropDownList3.SelectedValue == "Не исполненные")
            {
                if (narrowed == false)
                {
                    // vx marks unfinished documents by an empty dsnk0, while is and vnu use an
                    // empty datisp0. A NULL in those columns fails both = '' and <> '', so such
                    // rows appear under neither this filter nor the finished one.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]='' and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]='' and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]='' and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    // This combines the empty-date test with the same pop1 to pop5 assignment test
                    // used for the viv-true user in the unfiltered case.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }

            if (DropDownList3.SelectedValue == "На контроле")
            {
                if (narrowed == false)
                {
                    // The control flag is ktr in vx and kon in is and vnu. Only rows where it
                    // equals 1 are listed.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [ktr]=1 and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [kon]=1 and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [kon]=1 and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    // These are the flagged rows, further limited to those where @uusa or @adda
                    // appears in any of pop1 to pop5.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [ktr]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [kon]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [kon]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }

            if (DropDownList3.SelectedValue == "Исполненные")
            {
                if (narrowed == false)
                {
                    // This is the complement of the unfinished filter for non-NULL dates: any
                    // non-empty dsnk0 or datisp0 counts as finished.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]<>'' and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]<>'' and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]<>'' and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    // These are the finished rows with the assignment test added, mirroring the
                    // other viv-true branches.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
        }
        finally
        {
            // The finally block disposes the connection even when a lookup throws. Disposing after
            // the Close above has no further effect.
            if (connection != null)
            {
                connection.Dispose();
            }
        }

        // All three grids are rebound, including the hidden ones, so each picks up its new
        // SelectCommand before it is next shown.
        GridView1.DataBind();
        GridView2.DataBind();
        GridView3.DataBind();

        // jura0 records the chosen document kind for later requests, and nini and pepe are zeroed
        // after the rebinding.
        Session["jura0"] = DropDownList1.SelectedValue;
        Session["nini"] = 0;
        Session["pepe"] = 0;
    }
}
