<%@ Page Title="Establecer contraseña" Language="C#" MasterPageFile="~/Admin/Admin.Master" AutoEventWireup="true" CodeBehind="SetPassword.aspx.cs" Inherits="BelsaTix.Admin.SetPassword" %>
<asp:Content ContentPlaceHolderID="ContentPlaceHolder1" runat="server">
    <h1>Establecer contraseña</h1>
    <asp:Label ID="msgHashQuery" runat="server" />
    <asp:Literal ID="FailureText" runat="server" />
    <asp:ValidationSummary ID="ChangeUserPasswordValidationSummary" runat="server" />
    <p>
        <asp:Label ID="NewPasswordLabel" runat="server" AssociatedControlID="NewPassword">Contraseña nueva:</asp:Label>
        <asp:TextBox ID="NewPassword" runat="server" TextMode="Password" />
        <asp:RequiredFieldValidator ID="NewPasswordRequired" runat="server" ControlToValidate="NewPassword" ErrorMessage="La contraseña nueva es obligatoria." Text="*" />
    </p>
    <p>
        <asp:Label ID="ConfirmNewPasswordLabel" runat="server" AssociatedControlID="ConfirmNewPassword">Confirmar la contraseña nueva:</asp:Label>
        <asp:TextBox ID="ConfirmNewPassword" runat="server" TextMode="Password" />
        <asp:RequiredFieldValidator ID="ConfirmNewPasswordRequired" runat="server" ControlToValidate="ConfirmNewPassword" ErrorMessage="La confirmación es obligatoria." Text="*" />
        <asp:CompareValidator ID="NewPasswordCompare" runat="server" ControlToCompare="NewPassword" ControlToValidate="ConfirmNewPassword" ErrorMessage="La confirmación no coincide con la contraseña nueva." Text="*" />
    </p>
    <asp:Button ID="SetPasswordPushButton" runat="server" Text="Establecer contraseña" OnClick="SetPasswordPushButton_Click" />
    <asp:Label ID="msgResult" runat="server" Visible="false" />
    <asp:LinkButton ID="lnkToLogin" runat="server" Text="Ingresar" PostBackUrl="/Admin/login" CausesValidation="false" />
</asp:Content>
