-- Database of the site on PostgreSQL, standing in for SQL Server: the tables, a function in the
-- schema dbo for each stored procedure that the site calls (named and typed as the callers send
-- their parameters), and the seed rows. A function's result stands for the procedure's RETURN
-- value or its result set; an output parameter is the result column of the same name.
SET client_min_messages = warning;
DROP SCHEMA IF EXISTS dbo CASCADE;
CREATE SCHEMA dbo;
SET search_path = dbo, public;

CREATE TABLE UserRole (UserRoleId smallint PRIMARY KEY, Name varchar(20) NOT NULL);
CREATE TABLE Channel (ChannelId smallint PRIMARY KEY, Name varchar(50) NOT NULL);
CREATE TABLE Province (ProvinceId smallint PRIMARY KEY, Name varchar(50) NOT NULL);
CREATE TABLE Company (
    CompanyId int PRIMARY KEY,
    Code varchar(20) NOT NULL UNIQUE,
    Name varchar(100) NOT NULL,
    InsuranceName varchar(100) NOT NULL,
    Email varchar(255) NOT NULL,
    EmailCC varchar(255),
    Price numeric(12, 2) NOT NULL);
CREATE TABLE "user" (
    UserId serial PRIMARY KEY,
    Username varchar(255) NOT NULL,
    PasswordHash varchar(64),
    CompanyId int REFERENCES Company,
    UserRoleId smallint NOT NULL REFERENCES UserRole,
    RecoveryGuid uuid,
    LoggedOn timestamp,
    EditorUserId int,
    EditedOn timestamp,
    Avatar bytea,
    AvatarMimeType varchar(100));
-- Usernames compare without regard to case.
CREATE UNIQUE INDEX User_Username ON "user" (lower(Username));
CREATE TABLE Register (
    RegisterId serial PRIMARY KEY,
    Name varchar(200) NOT NULL,
    City varchar(50),
    ProvinceId smallint NOT NULL REFERENCES Province,
    ChannelId smallint NOT NULL REFERENCES Channel,
    Contact varchar(255) NOT NULL,
    Companies varchar(255) NOT NULL,
    IP varchar(50),
    CreatedOn timestamp NOT NULL DEFAULT now());
CREATE TABLE Register_Company (
    RegisterId int REFERENCES Register,
    CompanyId int REFERENCES Company,
    PRIMARY KEY (RegisterId, CompanyId));
CREATE TABLE EmailTemplate (TemplateId int PRIMARY KEY, Subject varchar(255) NOT NULL, BodyHtml text, BodyPlainText text);
CREATE TABLE Email (
    EmailId serial PRIMARY KEY,
    TemplateId int NOT NULL REFERENCES EmailTemplate,
    MessageTypeId smallint NOT NULL,
    RegisterId int REFERENCES Register,
    Subject varchar(255) NOT NULL,
    BodyHtml text,
    BodyPlainText text,
    CreatedOn timestamp NOT NULL DEFAULT now(),
    SentStatusTypeId smallint,
    SentMessage text,
    SentOn timestamp);
CREATE TABLE EmailTo (EmailId int NOT NULL REFERENCES Email, EmailToTypeId smallint NOT NULL, Email varchar(255) NOT NULL);

CREATE FUNCTION HashPassword(password varchar) RETURNS varchar AS $$
    SELECT encode(sha256(convert_to(password, 'UTF8')), 'hex');
$$ LANGUAGE sql IMMUTABLE;

-- Registrations

CREATE FUNCTION Register_Add(name varchar, city varchar, provinceid smallint, channelid smallint, contact varchar, companies varchar, ip varchar)
RETURNS TABLE ("RegisterId" int) AS $$
#variable_conflict use_column
DECLARE newId int;
BEGIN
    INSERT INTO Register (Name, City, ProvinceId, ChannelId, Contact, Companies, IP)
    VALUES (Register_Add.name, Register_Add.city, Register_Add.provinceid, Register_Add.channelid, Register_Add.contact, Register_Add.companies, Register_Add.ip)
    RETURNING RegisterId INTO newId;
    INSERT INTO Register_Company (RegisterId, CompanyId)
    SELECT newId, CompanyId FROM Company WHERE Code = ANY (string_to_array(Register_Add.companies, ','));
    RETURN QUERY SELECT newId;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION Channel_ListAll() RETURNS TABLE ("ChannelId" smallint, "Name" varchar) AS $$
BEGIN
    RETURN QUERY SELECT ChannelId, Name FROM Channel ORDER BY ChannelId;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION Channel_GetName(channelid smallint) RETURNS varchar AS $$
#variable_conflict use_column
BEGIN
    RETURN (SELECT Name FROM Channel WHERE ChannelId = Channel_GetName.channelid);
END $$ LANGUAGE plpgsql;

CREATE FUNCTION Province_GetName(provinceid smallint) RETURNS varchar AS $$
#variable_conflict use_column
BEGIN
    RETURN (SELECT Name FROM Province WHERE ProvinceId = Province_GetName.provinceid);
END $$ LANGUAGE plpgsql;

-- The companies that a registration asked for, for the export.
CREATE FUNCTION GetCompanyDetailsByRegister(registerid int) RETURNS varchar AS $$
#variable_conflict use_column
BEGIN
    RETURN (SELECT string_agg(C.Name || ' (' || C.InsuranceName || ')', ', ' ORDER BY C.Name)
            FROM Register_Company RC INNER JOIN Company C ON C.CompanyId = RC.CompanyId
            WHERE RC.RegisterId = GetCompanyDetailsByRegister.registerid);
END $$ LANGUAGE plpgsql;

-- Companies

CREATE FUNCTION Company_ListAll()
RETURNS TABLE ("CompanyId" int, "Code" varchar, "Name" varchar, "InsuranceName" varchar, "Email" varchar, "EmailCC" varchar, "Price" numeric) AS $$
BEGIN
    RETURN QUERY SELECT CompanyId, Code, Name, InsuranceName, Email, EmailCC, Price FROM Company ORDER BY Name;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION Company_GetInsuranceTotalPrice(companies varchar) RETURNS numeric AS $$
#variable_conflict use_column
BEGIN
    RETURN (SELECT COALESCE(SUM(Price), 0) FROM Company WHERE Code = ANY (string_to_array(Company_GetInsuranceTotalPrice.companies, ',')));
END $$ LANGUAGE plpgsql;

CREATE FUNCTION CompanyList() RETURNS TABLE ("CompanyId" int, "Name" varchar) AS $$
BEGIN
    RETURN QUERY SELECT CompanyId, Name FROM Company ORDER BY Name;
END $$ LANGUAGE plpgsql;

-- Users

CREATE FUNCTION User_Validate(username varchar, password varchar) RETURNS int AS $$
#variable_conflict use_column
DECLARE n int;
BEGIN
    UPDATE "user" SET LoggedOn = now()
    WHERE lower(Username) = lower(User_Validate.username) AND PasswordHash = HashPassword(User_Validate.password);
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN n;
END $$ LANGUAGE plpgsql;

-- A new user is a company user, with the password given or none.
-- Returns the new id, or -1 when the username is taken.
CREATE FUNCTION User_Add(username varchar, companyid int, editoruserid int, password varchar DEFAULT NULL) RETURNS int AS $$
#variable_conflict use_column
DECLARE newId int;
BEGIN
    IF EXISTS (SELECT 1 FROM "user" WHERE lower(Username) = lower(User_Add.username)) THEN
        RETURN -1;
    END IF;
    INSERT INTO "user" (Username, PasswordHash, CompanyId, UserRoleId, EditorUserId, EditedOn)
    VALUES (User_Add.username, HashPassword(User_Add.password), User_Add.companyid, 1, User_Add.editoruserid, now())
    RETURNING UserId INTO newId;
    RETURN newId;
END $$ LANGUAGE plpgsql;

-- A parameter left out (NULL) keeps the stored value. Returns 1, 0 for an unknown user, or -1
-- when the new username is taken.
CREATE FUNCTION User_Update(userid int, username varchar DEFAULT NULL, companyid int DEFAULT NULL, editoruserid int DEFAULT NULL,
                            userrole smallint DEFAULT NULL, password varchar DEFAULT NULL,
                            avatar bytea DEFAULT NULL, avatarmimetype varchar DEFAULT NULL) RETURNS int AS $$
#variable_conflict use_column
DECLARE n int;
BEGIN
    IF EXISTS (SELECT 1 FROM "user" WHERE lower(Username) = lower(User_Update.username) AND UserId <> User_Update.userid) THEN
        RETURN -1;
    END IF;
    UPDATE "user" SET
        Username = COALESCE(User_Update.username, Username),
        CompanyId = COALESCE(User_Update.companyid, CompanyId),
        UserRoleId = COALESCE(User_Update.userrole, UserRoleId),
        PasswordHash = COALESCE(HashPassword(User_Update.password), PasswordHash),
        Avatar = COALESCE(User_Update.avatar, Avatar),
        AvatarMimeType = COALESCE(User_Update.avatarmimetype, AvatarMimeType),
        EditorUserId = COALESCE(User_Update.editoruserid, EditorUserId),
        EditedOn = now()
    WHERE UserId = User_Update.userid;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN n;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION User_UpdatePassword(userid int, currentpassword varchar, newpassword varchar) RETURNS int AS $$
#variable_conflict use_column
DECLARE n int;
BEGIN
    UPDATE "user" SET PasswordHash = HashPassword(User_UpdatePassword.newpassword)
    WHERE UserId = User_UpdatePassword.userid AND PasswordHash = HashPassword(User_UpdatePassword.currentpassword);
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN n;
END $$ LANGUAGE plpgsql;

-- Gives the user a new recovery GUID. An unknown username gets 0 and the empty GUID.
CREATE FUNCTION User_GenerateGUID(username varchar) RETURNS TABLE (result int, "GuidOut" uuid) AS $$
#variable_conflict use_column
DECLARE g uuid := gen_random_uuid();
BEGIN
    UPDATE "user" SET RecoveryGuid = g WHERE lower(Username) = lower(User_GenerateGUID.username);
    IF FOUND THEN
        RETURN QUERY SELECT 1, g;
    ELSE
        RETURN QUERY SELECT 0, '00000000-0000-0000-0000-000000000000'::uuid;
    END IF;
END $$ LANGUAGE plpgsql;

-- The recovery GUID serves once.
CREATE FUNCTION User_SetPassword(hash varchar, newpassword varchar) RETURNS int AS $$
#variable_conflict use_column
DECLARE n int;
BEGIN
    UPDATE "user" SET PasswordHash = HashPassword(User_SetPassword.newpassword), RecoveryGuid = NULL
    WHERE RecoveryGuid::text = lower(User_SetPassword.hash);
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN n;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION User_RecoverPassword(username varchar, code varchar, newpassword varchar) RETURNS int AS $$
#variable_conflict use_column
DECLARE n int;
BEGIN
    UPDATE "user" SET PasswordHash = HashPassword(User_RecoverPassword.newpassword), RecoveryGuid = NULL
    WHERE lower(Username) = lower(User_RecoverPassword.username) AND RecoveryGuid::text = lower(User_RecoverPassword.code);
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN n;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION User_Delete(userid int, editoruserid int) RETURNS int AS $$
#variable_conflict use_column
DECLARE n int;
BEGIN
    DELETE FROM "user" WHERE UserId = User_Delete.userid;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN n;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION User_GetByUsername(username varchar)
RETURNS TABLE ("UserId" int, "Username" varchar, "CompanyId" int, "UserRoleId" smallint, "LoggedOn" timestamp) AS $$
#variable_conflict use_column
BEGIN
    RETURN QUERY SELECT UserId, Username, CompanyId, UserRoleId, LoggedOn FROM "user" WHERE lower(Username) = lower(User_GetByUsername.username);
END $$ LANGUAGE plpgsql;

CREATE FUNCTION User_GetByHash(hash uuid)
RETURNS TABLE ("UserId" int, "Username" varchar, "CompanyId" int, "UserRoleId" smallint, "LoggedOn" timestamp) AS $$
#variable_conflict use_column
BEGIN
    RETURN QUERY SELECT UserId, Username, CompanyId, UserRoleId, LoggedOn FROM "user" WHERE RecoveryGuid = User_GetByHash.hash;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION User_Get(userid int)
RETURNS TABLE ("UserId" int, "Username" varchar, "CompanyId" int, "UserRoleId" smallint, "LoggedOn" timestamp) AS $$
#variable_conflict use_column
BEGIN
    RETURN QUERY SELECT UserId, Username, CompanyId, UserRoleId, LoggedOn FROM "user" WHERE UserId = User_Get.userid;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION User_GetRole(username varchar) RETURNS varchar AS $$
#variable_conflict use_column
BEGIN
    RETURN (SELECT R.Name FROM "user" U INNER JOIN UserRole R ON R.UserRoleId = U.UserRoleId WHERE lower(U.Username) = lower(User_GetRole.username));
END $$ LANGUAGE plpgsql;

CREATE FUNCTION User_IsInRole(username varchar, rolename varchar) RETURNS int AS $$
#variable_conflict use_column
BEGIN
    RETURN (SELECT COUNT(*) FROM "user" U INNER JOIN UserRole R ON R.UserRoleId = U.UserRoleId
            WHERE lower(U.Username) = lower(User_IsInRole.username) AND R.Name = User_IsInRole.rolename);
END $$ LANGUAGE plpgsql;

CREATE FUNCTION User_SetRole(userid int, userroleid smallint) RETURNS int AS $$
#variable_conflict use_column
DECLARE n int;
BEGIN
    UPDATE "user" SET UserRoleId = User_SetRole.userroleid WHERE UserId = User_SetRole.userid;
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN n;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION User_GetByRole(userroleid varchar) RETURNS TABLE ("UserId" int, "Username" varchar, "CompanyId" int) AS $$
#variable_conflict use_column
BEGIN
    RETURN QUERY SELECT UserId, Username, CompanyId FROM "user" WHERE UserRoleId = User_GetByRole.userroleid::smallint ORDER BY Username;
END $$ LANGUAGE plpgsql;

-- Roles

CREATE FUNCTION Role_Exists(rolename varchar) RETURNS int AS $$
#variable_conflict use_column
BEGIN
    RETURN (SELECT COUNT(*) FROM UserRole WHERE Name = Role_Exists.rolename);
END $$ LANGUAGE plpgsql;

CREATE FUNCTION Role_Users(rolename varchar) RETURNS TABLE ("Username" varchar) AS $$
#variable_conflict use_column
BEGIN
    RETURN QUERY SELECT U.Username FROM "user" U INNER JOIN UserRole R ON R.UserRoleId = U.UserRoleId
                 WHERE R.Name = Role_Users.rolename ORDER BY U.Username;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION Role_List() RETURNS TABLE ("UserRoleId" smallint, "Name" varchar) AS $$
BEGIN
    RETURN QUERY SELECT UserRoleId, Name FROM UserRole ORDER BY UserRoleId;
END $$ LANGUAGE plpgsql;

-- Mail queue

CREATE FUNCTION EmailTemplate_Get(templateid int) RETURNS TABLE ("Subject" varchar, "BodyHtml" text, "BodyPlainText" text) AS $$
#variable_conflict use_column
BEGIN
    RETURN QUERY SELECT Subject, BodyHtml, BodyPlainText FROM EmailTemplate WHERE TemplateId = EmailTemplate_Get.templateid;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION Email_Add(templateid int, messagetypeid smallint, registerid int, subject varchar, bodyhtml text, bodyplaintext text) RETURNS int AS $$
#variable_conflict use_column
DECLARE newId int;
BEGIN
    INSERT INTO Email (TemplateId, MessageTypeId, RegisterId, Subject, BodyHtml, BodyPlainText)
    VALUES (Email_Add.templateid, Email_Add.messagetypeid, Email_Add.registerid, Email_Add.subject, Email_Add.bodyhtml, Email_Add.bodyplaintext)
    RETURNING EmailId INTO newId;
    RETURN newId;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION EmailTo_Add(emailid int, emailtotypeid smallint, email varchar) RETURNS int AS $$
#variable_conflict use_column
BEGIN
    INSERT INTO EmailTo (EmailId, EmailToTypeId, Email) VALUES (EmailTo_Add.emailid, EmailTo_Add.emailtotypeid, EmailTo_Add.email);
    RETURN 1;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION Email_ListPending() RETURNS TABLE ("EmailId" int, "Subject" varchar, "BodyHtml" text, "BodyPlainText" text) AS $$
BEGIN
    RETURN QUERY SELECT EmailId, Subject, BodyHtml, BodyPlainText FROM Email WHERE SentStatusTypeId IS NULL ORDER BY EmailId;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION EmailTo_ListPending() RETURNS TABLE ("EmailId" int, "EmailToTypeId" smallint, "Email" varchar) AS $$
BEGIN
    RETURN QUERY SELECT T.EmailId, T.EmailToTypeId, T.Email FROM EmailTo T INNER JOIN Email E ON E.EmailId = T.EmailId
                 WHERE E.SentStatusTypeId IS NULL ORDER BY T.EmailId;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION Email_SaveSent(emailid int, sentstatustypeid smallint, message text) RETURNS int AS $$
#variable_conflict use_column
BEGIN
    UPDATE Email SET SentStatusTypeId = Email_SaveSent.sentstatustypeid, SentMessage = Email_SaveSent.message, SentOn = now()
    WHERE EmailId = Email_SaveSent.emailid;
    RETURN 1;
END $$ LANGUAGE plpgsql;

-- Seed rows

INSERT INTO UserRole VALUES (0, 'Admin'), (1, 'Aseguradora');
INSERT INTO Channel VALUES (1, 'Web'), (2, 'Teléfono'), (3, 'Redes sociales');
INSERT INTO Province VALUES (1, 'Buenos Aires'), (2, 'Córdoba'), (3, 'Santa Fe'), (4, 'Mendoza');
INSERT INTO Company VALUES
    (1, 'ALFA', 'Alfa Seguros', 'Hogar', 'alfa@seguros.example', NULL, 1500.00),
    (2, 'BETA', 'Beta Seguros', 'Automotor', 'beta@seguros.example', 'beta.copia@seguros.example', 2300.50),
    (3, 'GAMMA', 'Gamma Seguros', 'Vida', 'gamma@seguros.example', NULL, 980.25);
INSERT INTO EmailTemplate VALUES
    (1, 'Nuevo registro: {{NAME}}',
     '<p>Hola {{COMPANYNAME}},</p><p>{{NAME}} pidió una cotización de {{INSURANCE}} (precio {{PRICE}}).</p><p>Contacto: {{CONTACT}} ({{CHANNEL}})<br>Localidad: {{CITY}}, {{PROVINCE}}</p><p><a href="{{BASEURL}}/Admin/login">Ingresar</a></p>',
     NULL),
    (2, 'Recuperación de contraseña',
     '<p>Para establecer su contraseña ingrese a <a href="{{RECOVERYLINK}}">{{RECOVERYLINK}}</a>.</p><p><a href="{{BASEURL}}">{{BASEURL}}</a></p>',
     NULL);
INSERT INTO "user" (Username, PasswordHash, CompanyId, UserRoleId) VALUES
    ('admin@belsatix.example', HashPassword('Admin1234'), NULL, 0),
    ('usuario@alfa.example', NULL, 1, 1),
    ('usuario@beta.example', NULL, 2, 1);
