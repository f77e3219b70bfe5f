-- Заглушка платформы производителя: схема базы Дело на PostgreSQL, только то, чего касается модуль.
-- Загружается заново (drop ... cascade) командой из README и .ci/run.
set client_min_messages = warning;
create extension if not exists pgcrypto;

drop table if exists user_cl, user_auth_external_id, wapi_session, connection_log, ext_prot, sys_parm, dbms_login cascade;

-- Пользователи: флаги AV_SYSTEMS (0 - DeloWeb, 30 - StreamScan, 31 - Конкурсный),
-- DELO_RIGHTS (1 - администратор), TECH_RIGHTS (0 - пользователи, 1 - системные параметры)
create table user_cl (
    isn_lclassif bigint primary key,
    classif_name varchar(255) not null unique,
    surname_patron varchar(255),
    deleted int not null default 0,
    usertype int not null default 0,
    av_systems varchar(64),
    delo_rights varchar(64),
    tech_rights varchar(64),
    oracle_id varchar(255),
    login_attempts int not null default 0,
    os_login varchar(255)
);

create table user_auth_external_id (
    id bigserial primary key,
    isn_lclassif bigint not null references user_cl on delete cascade,
    external_id varchar(255) not null,
    external_type varchar(255) not null
);

create table wapi_session (
    isl_sid bigserial primary key,
    sid varchar(255) not null unique,
    uisn bigint not null,
    app varchar(255),
    app_server varchar(255),
    db_spid int,
    expiration_time timestamptz,
    last_request_time timestamptz,
    login_time timestamptz
);

create table connection_log (
    id bigserial primary key,
    workstation varchar(255),
    application varchar(255),
    delo_user varchar(255),
    date_time timestamptz not null,
    os_user varchar(255),
    version varchar(64)
);

-- Протокол (аудит), пишет ExtProtHelperService.Flush
create table ext_prot (
    id bigserial primary key,
    oper_time timestamptz not null default now(),
    oper varchar(16) not null,
    success boolean not null,
    user_name varchar(255),
    obj_type int,
    obj_isn bigint,
    obj_name varchar(255),
    info text
);

-- Системные параметры: DB_CLOSED, LANGUAGE, THEME, PASS_*
create table sys_parm (
    parm_name varchar(64) primary key,
    parm_value varchar(2000)
);
insert into sys_parm values ('DB_CLOSED', '0'), ('LANGUAGE', 'ru'), ('THEME', 'default');

-- Вместо каталога логинов СУБД: хэш пароля логина в форме Oracle "S:" (SHA-1 пароля и 10 байт соли)
create table dbms_login (
    login_name varchar(255) primary key,
    password_hash varchar(255) not null
);

create or replace function oracle_s_hash(pass text) returns text language sql as $$
    select 'S:' || upper(encode(digest(convert_to(pass, 'UTF8') || s, 'sha1'), 'hex') || encode(s, 'hex'))
    from (select gen_random_bytes(10) as s) salt
$$;

create or replace function inc_login_attempts(logid text) returns void language sql as $$
    update user_cl set login_attempts = login_attempts + 1 where oracle_id = logid
$$;

create or replace function zero_login_attempts(uisn bigint) returns void language sql as $$
    update user_cl set login_attempts = 0 where isn_lclassif = uisn
$$;

-- Новый пароль пользователя, заданного PimpImpersonateAsync (delo.impersonated_uisn)
create or replace function upd_pasw(new_pass text) returns void language sql as $$
    update dbms_login set password_hash = oracle_s_hash(new_pass)
    where login_name = (select oracle_id from user_cl
                        where isn_lclassif = current_setting('delo.impersonated_uisn')::bigint)
$$;

create or replace function get_user_isn_by_name(name text, kind text) returns bigint language sql as $$
    select isn_lclassif from user_cl
    where case when kind = 'OS' then lower(os_login) = lower(name) else classif_name = name end
$$;
