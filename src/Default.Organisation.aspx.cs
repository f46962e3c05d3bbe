/*
 * Reacts to a change of organisation in DropDownList2 by resetting several session values. Over
 * one SQL connection it then reads three things, storing each in session: the parent and viv
 * values of the login9 row whose text equals Session["usverr"], the top-level login9 row for that
 * parent, and the rekv number for the chosen organisation name. From the status chosen in
 * DropDownList3 and the viv value, it picks a SELECT for each of SqlDataSource1, 2 and 3 (tables
 * vx, is and vnu), either for the whole organisation or only for rows whose pop columns match
 * @uusa or @adda. The lookups must finish first because viv decides between the two query sets.
 * The grids are then rebound, and the chosen organisation is recorded.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data.SqlClient;
using System.Web.Profile;

public partial class _Default : System.Web.UI.Page
{
    // The organisation chosen last, kept also in Session["orgaa"].
    protected string chosenOrganisation;

    /// <summary>
    /// Runs the three lookups in order, closes the connection, assigns the select commands, then
    /// binds. There is no catch, so an exception from a lookup leaves through finally. In that case
    /// the grids are not rebound and Session["organ"] and Session["orgaa"] keep their earlier
    /// values.
    /// </summary>
    protected void DropDownList2_SelectedIndexChanged(object sender, EventArgs e)
    {
        // These four session values are set on every organisation change before any query runs, so
        // they are reset even when a lookup later throws.
        Session["pepe"] = 0;
        Session["serr"] = "";
        Session["sese"] = "";
        Session["dese"] = 1;


        string departmentKey = "не задан";
        // departmentKey keeps this text when the first query returns no row, and it is then sent
        // as @key to the parent lookup.
        bool narrowed = true;
        // Default for the organisation number, which stays 1 when rekv has no row with the chosen
        // name. The 1m literal keeps it a decimal, the same type GetDecimal stores below.
        Session["baas"] = 1m;

        // One connection serves all three lookups in turn. It is closed before the data sources
        // are configured, since those open their own connections when the grids bind.
        SqlConnection connection = new SqlConnection(GetConnectionStringByName("DefaultConnection"));
        //просмотр у кого встречка
        try
        {
            String select_command = "SELECT parent, viv FROM login9 where text = @usverr;";
            SqlCommand dbcmd = new SqlCommand(select_command, connection);
            // Convert.ToString turns a missing session entry into an empty string, so the query
            // then looks for a row with empty text instead of failing.
            dbcmd.Parameters.AddWithValue("@usverr", Convert.ToString(Session["usverr"]));
            connection.Open();
            SqlDataReader reader = dbcmd.ExecuteReader();
            if (reader.HasRows)
            {
                // If several login9 rows share this text, each pass overwrites the values, so the
                // last row read wins. A NULL parent or viv would make GetString or GetBoolean
                // throw.
                while (reader.Read())
                {
                    Console.WriteLine("{0}\t{1}", reader.GetString(0), reader.GetBoolean(1));
                    Session["aab"] = reader.GetString(0);
                    departmentKey = reader.GetString(0);
                    narrowed = reader.GetBoolean(1);
                    Session["vivas"] = reader.GetBoolean(1);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            // Each reader is closed before the next ExecuteReader on the same connection. A
            // SqlConnection without multiple active result sets allows only one open reader at a
            // time and throws otherwise.
            reader.Close();
            //поиск родителя
            select_command = "SELECT text, parent FROM login9 where [key] = @key and parent = '0_' ;";
            dbcmd = new SqlCommand(select_command, connection);
            dbcmd.Parameters.AddWithValue("@key", departmentKey);
            reader = dbcmd.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Console.WriteLine("{0}\t{1}", reader.GetString(0), reader.GetString(1));
                    Session["aad"] = reader.GetString(0);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            reader.Close();
            //получить номер реквизита организации
            select_command = "SELECT nn FROM rekv where naim=@naim;";
            dbcmd = new SqlCommand(select_command, connection);
            // SelectedValue is the organisation name sent as @naim. When several rekv rows share
            // that name, the last one read ends up in Session["baas"].
            dbcmd.Parameters.AddWithValue("@naim", DropDownList2.SelectedValue);
            reader = dbcmd.ExecuteReader();
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    Console.WriteLine("{0}", reader.GetDecimal(0));
                    Session["baas"] = reader.GetDecimal(0);
                }
            }
            else
            {
                Console.WriteLine("No rows found.");
            }
            reader.Close();
            //закрыть соединение
            connection.Close();
            //если все
            if (DropDownList3.SelectedValue == "Все")
            {
                // narrowed starts as true. When login9 has no row for the user, the user-restricted
                // queries below are the ones used. The unrestricted set runs only when viv was
                // read as false.
                if (!narrowed)
                {
                    // Every query adds display columns. Style 104 formats a date as dd.mm.yyyy.
                    // nmm becomes nmestonah as an int only when ISNUMERIC accepts it and it holds
                    // nothing but digits, spaces, plus and minus; otherwise the empty string is
                    // converted, which SQL Server turns into 0. For example, '12' gives 12, while
                    // '1.5' and '1e3' both give 0 because '.' and 'e' fail the LIKE test.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [org]= @bassa ORDER BY nom DESC";
                    // is and vnu rows sort by nomis and format dsk0, while vx sorts by nom and
                    // formats dkk0.
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    // Besides the organisation match on @bassa, a row is kept when any of pop1 to
                    // pop5 equals either @uusa or @adda.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
            //если не исполнены
            if (DropDownList3.SelectedValue == "Не исполненные")
            {
                if (!narrowed)
                {
                    // Status tests differ by table: vx uses dsnk0, while is and vnu use datisp0. A
                    // NULL in that column fails both the = '' test here and the <> '' test in the
                    // completed branch, so such rows appear only under the status that adds no
                    // test.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]='' and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]='' and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]='' and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]='' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
            //если на контроле
            if (DropDownList3.SelectedValue == "На контроле")
            {
                if (!narrowed)
                {
                    // Control flags also differ by table: ktr for vx, kon for is and vnu, each
                    // compared with 1.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [ktr]=1 and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [kon]=1 and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [kon]=1 and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [ktr]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [kon]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [kon]=1 and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
            //если исполнены
            if (DropDownList3.SelectedValue == "Исполненные")
            {
                if (!narrowed)
                {
                    // For non-NULL values this branch is the exact complement of the unexecuted
                    // one, using <> '' on the same columns.
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]<>'' and [org]= @bassa ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]<>'' and [org]= @bassa ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]<>'' and [org]= @bassa ORDER BY nomis DESC";
                }
                else
                {
                    SqlDataSource1.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dkk0, 104) AS dkk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vx] WHERE [dsnk0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nom DESC";
                    SqlDataSource2.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [is] WHERE [datisp0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                    SqlDataSource3.SelectCommand = "SELECT *, CONVERT(VarChar(50), datt0, 104) AS datt, CONVERT(VarChar(50), dsk0, 104) AS dsk, CONVERT(int, (case when ISNUMERIC(nmestonah)=1 AND nmestonah NOT LIKE '%[^-+ 0-9]%' then nmestonah else '' end) ) AS nmm FROM [vnu] WHERE [datisp0]<>'' and [org]= @bassa and ([pop1]= @uusa or [pop2]= @uusa or [pop3]= @uusa or [pop4]= @uusa or [pop5]= @uusa or [pop1]= @adda or [pop2]= @adda or [pop3]= @adda or [pop4]= @adda or [pop5]= @adda) ORDER BY nomis DESC";
                }
            }
        }
        finally
        {
            // Dispose runs even when a lookup throws, so the connection is released whether or not
            // the Close above was reached.
            if (connection != null)
                connection.Dispose();
        }
        //обновить гриды
        GridView1.DataBind();
        GridView2.DataBind();
        GridView3.DataBind();
        // These values are written only after all lookups and bindings have succeeded.
        Session["organ"] = "Yes";
        // The field lasts only for this request's page instance, so the session copy is the one
        // that survives to later postbacks.
        chosenOrganisation = DropDownList2.SelectedValue;
        Session["orgaa"] = chosenOrganisation;
    }
}
