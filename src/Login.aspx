<%@ Page Language="C#" %>
<%-- Stand-in for the organisation's sign-in service, which is not part of this program: the typed user name
     becomes the signed-in user, Session["usverr"], that every lookup of Default.aspx reads. No password:
     nothing in the code has one. --%>
<script runat="server">
    protected void SignIn(object sender, EventArgs e)
    {
        Session["usverr"] = UserName.Text;
        Response.Redirect("Default.aspx");
    }
</script>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>Вход</title>
</head>
<body>
    <form id="form1" runat="server">
        Пользователь: <asp:TextBox ID="UserName" runat="server" />
        <asp:Button ID="SignInButton" runat="server" Text="Войти" OnClick="SignIn" />
    </form>
</body>
</html>
