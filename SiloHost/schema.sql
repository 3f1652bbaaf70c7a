create table if not exists [cloud].[Function] (id integer primary key autoincrement, moduleName text, modulePath text, scriptContent text);
create table if not exists [cloud].[DBNotifyMessage] (id integer primary key autoincrement, sendChannel text, reciveChannel text, content text, createTime datetime);
