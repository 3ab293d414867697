<%@ Page Title="Usuarios" Language="C#" MasterPageFile="~/Admin/Admin.Master" AutoEventWireup="true" CodeBehind="Users.aspx.cs" Inherits="BelsaTix.Admin.Users" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Usuarios</h1>
    <asp:HiddenField ID="editUserId" runat="server" />
    <asp:DropDownList ID="ddlNewCompany" runat="server" DataTextField="Name" DataValueField="CompanyId" />
    <asp:TextBox ID="txtNewUsername" runat="server" />
    <asp:RegularExpressionValidator ID="revUserName" runat="server" ControlToValidate="txtNewUsername" ValidationExpression="^[^@\s]+@[^@\s]+\.[^@\s]+$" ErrorMessage="Ingrese un email válido." Text="*" />
    <asp:Button ID="cmdAdd" runat="server" Text="Agregar" OnClick="cmdAdd_Click" />
    <asp:Button ID="cmdUpdate" runat="server" Text="Actualizar" OnClick="cmdUpdate_Click" Visible="false" />
    <asp:Button ID="cmdCancel" runat="server" Text="Cancelar" OnClick="cmdCancel_Click" Visible="false" CausesValidation="false" />
    <asp:ValidationSummary ID="vasSummary" runat="server" />
    <asp:Label ID="valUserExistsMsg" runat="server" Text="El usuario ya existe." CssClass="failureNotification" Visible="false" />
    <asp:Repeater ID="repUser" runat="server" OnItemCommand="repUser_ItemCommand">
        <HeaderTemplate>
            <table>
                <tr><th>Compañía</th><th>Usuario</th><th>Último ingreso</th><th></th></tr>
        </HeaderTemplate>
        <ItemTemplate>
                <tr>
                    <td><%# Eval("CompanyName") %></td>
                    <td><%# Eval("Username") %></td>
                    <td><%# Eval("LoggedOn") %></td>
                    <td>
                        <asp:Button runat="server" CommandName="Edit" CommandArgument='<%# Eval("UserId") %>' Text="Editar" CausesValidation="false" />
                        <asp:Button runat="server" CommandName="Delete" CommandArgument='<%# Eval("UserId") %>' Text="Eliminar" CausesValidation="false" />
                        <asp:Button runat="server" CommandName="Send" CommandArgument='<%# Eval("UserId") %>' Text="Enviar contraseña" CausesValidation="false" />
                    </td>
                </tr>
        </ItemTemplate>
        <FooterTemplate>
            </table>
        </FooterTemplate>
    </asp:Repeater>
</asp:Content>
