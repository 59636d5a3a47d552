-- 上传文件信息表. 列的顺序不能变: QueryFileStatus 按位置读取第3列(IsFinished)和第6列(UploadInfoFileName)
create table lfilesinfo
(
	FileMd5Id nvarchar(64) not null primary key,
	FileOriginalName nvarchar(255) not null,
	FileSize bigint not null,
	IsFinished bit not null,
	CreateTime datetime not null,
	FileName nvarchar(255) not null,
	UploadInfoFileName nvarchar(255) not null
)
