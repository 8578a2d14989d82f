create table if not exists Change (
    ChangeLogKey text not null,
    Sequence integer not null,
    ChangeId text not null,
    ChangeType text not null,
    EntityType text not null,
    EntityId integer not null,
    EntityKey text null,
    OldValues text null,
    NewValues text null,
    IsPrivate integer not null,
    CreatedUtcTime text not null,
    primary key (ChangeLogKey, Sequence)
);

create index if not exists IX_Change_ChangeId on Change (ChangeLogKey, ChangeId);

create index if not exists IX_Change_EntityKey on Change (ChangeLogKey, EntityType, EntityKey, Sequence);

create table if not exists ChangeLogIndex (
    ChangeLogKey text not null,
    IndexName text not null,
    Sequence integer not null,
    primary key (ChangeLogKey, IndexName)
);

create table if not exists IndexEntityKey (
    ChangeLogKey text not null,
    EntityType text not null,
    EntityKey text not null,
    EntityId integer not null,
    primary key (ChangeLogKey, EntityType, EntityKey)
);

create table if not exists IndexEntityChangeByEntityId (
    ChangeLogKey text not null,
    EntityId integer not null,
    ChangeId text not null,
    primary key (ChangeLogKey, EntityId)
);

create table if not exists IndexEntityReferenceCount (
    ChangeLogKey text not null,
    EntityId integer not null,
    Count integer not null,
    primary key (ChangeLogKey, EntityId)
);

create table if not exists IndexEntityChangeByEntityTypeAndId (
    ChangeLogKey text not null,
    EntityType text not null,
    EntityId integer not null,
    ChangeId text not null,
    primary key (ChangeLogKey, EntityType, EntityId)
);
