<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Login.aspx.cs" Inherits="BelsaTix.Admin.Login" %>
<!DOCTYPE html>
<html lang="es">
<head>
    <meta charset="utf-8" />
    <title>Ingreso</title>
</head>
<body>
    <form id="form1" runat="server">
        <div id="loginpannel" runat="server">
            <h1>Ingreso</h1>
            <label>Email <input type="email" id="txtUserName" /></label>
            <label>Contraseña <input type="password" id="txtPassword" /></label>
            <button type="button" id="cmdLogin" onclick="login()">Ingresar</button>
            <span id="lblMsgLogin"></span>
        </div>
        <div id="recoverypannel" runat="server">
            <h2>¿Olvidó su contraseña?</h2>
            <input type="text" id="txtUserNameRecover" runat="server" />
            <asp:RequiredFieldValidator ID="RequiredFieldValidator1" runat="server" ControlToValidate="txtUserNameRecover" ErrorMessage="Ingrese su email." />
            <asp:Button ID="cmdrecover" runat="server" Text="Recuperar contraseña" PostBackUrl="~/Admin/RecoverPassword.aspx" />
            <asp:Label ID="lblMsgRecover" runat="server" />
        </div>
    </form>
    <script>
        // The sign-in answers the role id: 0 (administrator) goes to the admin home, 1 (company)
        // downloads the company's registrations, -1 is a wrong username or password.
        function login() {
            var data = new URLSearchParams();
            data.append('Username', document.getElementById('txtUserName').value);
            data.append('Password', document.getElementById('txtPassword').value);
            fetch('/api/user/auth', { method: 'POST', body: data, credentials: 'same-origin' })
                .then(function (response) { return response.json(); })
                .then(function (role) {
                    if (role === 0)
                        location.href = '/Admin';
                    else if (role === 1)
                        location.href = '/api/register/downloadExcel';
                    else
                        document.getElementById('lblMsgLogin').textContent = 'El email o la contraseña son incorrectos.';
                });
        }
    </script>
</body>
</html>
