;;; zenroZo: импорт/экспорт геодезических точек.
;;; IMPPTS / ИМПТЧК  - точки из TXT/CSV: номер, X(север), Y(восток), Z, [код]
;;; IMPSDR / ИМПSDR  - точки из журнала тахеометра Sokkia SDR33 (записи 08TP, 08KI, 08CO)
;;; EXPPTS / ЭКСПТЧК - точки чертежа обратно в TXT/CSV
;;; Each point is a POINT on <код>_ТЧК with XData ZENROZO_PT (number, code) and three labels:
;;; the number on <код>_НОМ, the elevation on <код>_ВЫС, the code on <код>_КОД. A point without a
;;; code goes to the БЕЗКОД group. Coordinates are world: X of the drawing is east, Y is north.

(vl-load-com)

;; ---------------------------------------------------------------- строки

(defun zz:trim (s) (vl-string-trim " \t" s))

;; Splits s at every character of seps; empty fields are kept.
(defun zz:split-at (s seps / out cur i ch)
  (setq out '() cur "" i 1)
  (while (<= i (strlen s))
    (setq ch (substr s i 1))
    (if (vl-string-search ch seps)
      (setq out (cons cur out) cur "")
      (setq cur (strcat cur ch)))
    (setq i (1+ i)))
  (reverse (cons cur out)))

;; Splits s at runs of spaces and tabs; no empty fields.
(defun zz:split-ws (s)
  (vl-remove-if '(lambda (x) (= x "")) (zz:split-at s " \t")))

;; A line of the text file as fields: ";" first, then ",", otherwise spaces/tabs.
(defun zz:fields (ln)
  (cond
    ((vl-string-search ";" ln) (mapcar 'zz:trim (zz:split-at ln ";")))
    ((vl-string-search "," ln) (mapcar 'zz:trim (zz:split-at ln ",")))
    (t (zz:split-ws ln))))

;; A number from text, decimal comma accepted; nil if it is not a number.
(defun zz:num (s)
  (if (and s (/= (zz:trim s) ""))
    (distof (vl-string-translate "," "." (zz:trim s)) 2)))

;; A layer name with the characters AutoCAD refuses replaced by "_".
(defun zz:safe-layer (s / bad i ch out)
  (setq bad "<>/\\\":;?*|,=`" out "" i 1)
  (while (<= i (strlen s))
    (setq ch (substr s i 1))
    (setq out (strcat out (if (vl-string-search ch bad) "_" ch)))
    (setq i (1+ i)))
  out)

;; ---------------------------------------------------------------- чертёж

(defun zz:layer (name)
  (if (not (tblsearch "LAYER" name))
    (entmake (list '(0 . "LAYER") '(100 . "AcDbSymbolTableRecord") '(100 . "AcDbLayerTableRecord")
                   (cons 2 name) '(70 . 0) '(62 . 7) '(6 . "Continuous"))))
  name)

;; A text aligned at pt: h72 0 left / 2 right, v73 1 bottom / 3 top.
(defun zz:text (s pt lay h h72 v73)
  (entmake (list '(0 . "TEXT") (cons 8 lay) (cons 7 (getvar "TEXTSTYLE")) (cons 40 h)
                 (cons 10 pt) (cons 11 pt) (cons 1 s) (cons 72 h72) (cons 73 v73))))

;; One survey point: the POINT with its XData and the labels of number, elevation and code.
;; north/east/z are numbers, zstr is the elevation as written in the file.
(defun zz:draw-point (num north east z zstr code h / grp pt)
  (setq grp (zz:safe-layer (if (= code "") "БЕЗКОД" code))
        pt (list east north z))
  (entmake (list '(0 . "POINT") (cons 8 (zz:layer (strcat grp "_ТЧК"))) (cons 10 pt)
                 (list -3 (list "ZENROZO_PT" (cons 1000 num) (cons 1000 code)))))
  (zz:text (strcat num " ") pt (zz:layer (strcat grp "_НОМ")) h 2 1)
  (zz:text (strcat " " zstr) pt (zz:layer (strcat grp "_ВЫС")) h 0 1)
  (if (/= code "")
    (zz:text (strcat " " code) pt (zz:layer (strcat grp "_КОД")) h 0 3)))

(defun zz:ask-height (/ h d)
  (setq d (getvar "TEXTSIZE"))
  (setq h (getdist (strcat "\nВысота текста подписей <" (rtos d 2 3) ">: ")))
  (if (and h (> h 0)) h d))

(defun zz:prepare ()
  (if (not (tblsearch "APPID" "ZENROZO_PT")) (regapp "ZENROZO_PT")))

;; ---------------------------------------------------------------- разбор файлов

;; TXT/CSV: returns a list of (num north east z zstr code); bad lines are reported.
(defun zz:read-txt (fn / f ln n fl res north east z)
  (setq f (open fn "r") n 0 res '())
  (while (setq ln (read-line f))
    (setq n (1+ n) ln (zz:trim ln))
    (if (/= ln "")
      (progn
        (setq fl (zz:fields ln))
        (cond
          ((< (length (vl-remove-if '(lambda (x) (= x "")) fl)) 4)
           (princ (strcat "\nСтрока " (itoa n) ": меньше четырёх значений - пропущена.")))
          ((not (and (setq north (zz:num (nth 1 fl)))
                     (setq east (zz:num (nth 2 fl)))
                     (setq z (zz:num (nth 3 fl)))))
           (princ (strcat "\nСтрока " (itoa n) ": X, Y или Z не число - пропущена.")))
          (t (setq res (cons (list (nth 0 fl) north east z (zz:trim (nth 3 fl))
                                   (if (nth 4 fl) (nth 4 fl) ""))
                             res)))))))
  (close f)
  (reverse res))

;; SDR33: records 08TP/08KI/08CO, fixed fields of 16: id (5), north (21), east (37), then the
;; elevation and the code from column 53. A record that does not fit is read as tokens.
(defun zz:read-sdr (fn / f ln n key id sn se tail sp zs code res tk north east z)
  (setq f (open fn "r") n 0 res '())
  (while (setq ln (read-line f))
    (setq n (1+ n) key (substr ln 1 4))
    (if (member key '("08TP" "08KI" "08CO"))
      (progn
        (setq id (zz:trim (substr ln 5 16))
              sn (zz:trim (substr ln 21 16))
              se (zz:trim (substr ln 37 16))
              tail (vl-string-left-trim " \t" (substr ln 53))
              sp (vl-string-search " " tail)
              zs (if sp (substr tail 1 sp) tail)
              code (if sp (zz:trim (substr tail (+ sp 2))) ""))
        (if (not (and (/= id "") (setq north (zz:num sn)) (setq east (zz:num se)) (setq z (zz:num zs))))
          (progn
            (setq tk (zz:split-ws (substr ln 5)))
            (if (and (>= (length tk) 4) (setq north (zz:num (nth 1 tk)))
                     (setq east (zz:num (nth 2 tk))) (setq z (zz:num (nth 3 tk))))
              (setq id (nth 0 tk) zs (nth 3 tk)
                    code (if (> (length tk) 4)
                           (zz:trim (apply 'strcat (mapcar '(lambda (x) (strcat x " ")) (cdddr (cdr tk)))))
                           ""))
              (setq id nil))))
        (if id
          (setq res (cons (list id north east z zs code) res))
          (princ (strcat "\nСтрока " (itoa n) ": не распознана запись SDR - " ln))))))
  (close f)
  (reverse res))

(defun zz:import (pts / h)
  (if pts
    (progn
      (zz:prepare)
      (setq h (zz:ask-height))
      (command "_.UNDO" "_Begin")
      (foreach p pts
        (zz:draw-point (nth 0 p) (nth 1 p) (nth 2 p) (nth 3 p) (nth 4 p) (nth 5 p) h))
      (command "_.UNDO" "_End")
      (princ (strcat "\nИмпортировано точек: " (itoa (length pts)))))
    (princ "\nТочек в файле не найдено.")))

;; ---------------------------------------------------------------- команды

(defun c:IMPPTS (/ fn)
  (if (setq fn (getfiled "Импорт точек (TXT/CSV)" "" "txt;csv" 0))
    (zz:import (zz:read-txt fn)))
  (princ))

(defun c:IMPSDR (/ fn)
  (if (setq fn (getfiled "Импорт точек SDR33" "" "sdr" 0))
    (zz:import (zz:read-sdr fn)))
  (princ))

(defun c:EXPPTS (/ ss fn f i e xd num code pt n skip dz)
  (princ "\nВыберите точки для экспорта: ")
  (if (and (setq ss (ssget '((0 . "POINT"))))
           (setq fn (getfiled "Экспорт точек (TXT/CSV)" "" "txt;csv" 1)))
    (progn
      ;; DIMZIN 0 keeps rtos from dropping trailing zeros.
      (setq dz (getvar "DIMZIN"))
      (setvar "DIMZIN" 0)
      (setq f (open fn "w") i 0 n 0 skip 0)
      (while (< i (sslength ss))
        (setq e (entget (ssname ss i) '("ZENROZO_PT"))
              xd (cdr (assoc "ZENROZO_PT" (cdr (assoc -3 e)))))
        (if xd
          (progn
            (setq num (cdr (nth 0 xd))
                  code (if (nth 1 xd) (cdr (nth 1 xd)) "")
                  pt (cdr (assoc 10 e)))
            (write-line (strcat num "," (rtos (cadr pt) 2 3) "," (rtos (car pt) 2 3) ","
                                (rtos (caddr pt) 2 3) "," code)
                        f)
            (setq n (1+ n)))
          (setq skip (1+ skip)))
        (setq i (1+ i)))
      (close f)
      (setvar "DIMZIN" dz)
      (princ (strcat "\nЗаписано точек: " (itoa n) " в " fn))
      (if (> skip 0)
        (princ (strcat "\nПропущено точек без XDATA импорта (нет номера и кода): " (itoa skip))))))
  (princ))

(defun c:ИМПТЧК () (c:IMPPTS))
(defun c:ИМПSDR () (c:IMPSDR))
(defun c:ЭКСПТЧК () (c:EXPPTS))

(princ "\nzenroZo: ИМПТЧК, ИМПSDR, ЭКСПТЧК (IMPPTS, IMPSDR, EXPPTS) загружены.")
(princ)
