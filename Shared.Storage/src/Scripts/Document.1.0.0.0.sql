create table if not exists Document (
    DocumentType text not null,
    Id text not null,
    Timestamp text not null,
    UpdatedUtcTime text not null,
    Body text not null,
    primary key (DocumentType, Id)
);

create table if not exists Sequence (
    Name text not null primary key,
    Value integer not null
);
