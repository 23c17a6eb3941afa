-- 用户表：status 1=正常，remaining_hours 由管理员在库中分配
CREATE TABLE IF NOT EXISTS users (
    id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    username VARCHAR(64) NOT NULL UNIQUE,
    password_hash CHAR(64) NOT NULL,
    status INT NOT NULL DEFAULT 1,
    remaining_hours DECIMAL(10,2) NOT NULL DEFAULT 0,
    last_login_time DATETIME NULL,
    last_login_ip VARCHAR(45) NULL,
    created_at DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
