;;; zenroZo: DEVPLANE - отклонения точек/полилиний от наклонной проектной плоскости,
;;; заданной 3 точками. For each checked point the height deviation from the plane is printed
;;; in millimetres with its sign, and the same value is written as a text beside the point.
;;; Checked objects: POINT, INSERT (insertion point), LWPOLYLINE and POLYLINE (every vertex).

(vl-load-com)

(defun dp:sub (a b) (mapcar '- a b))
(defun dp:cross (a b)
  (list (- (* (cadr a) (caddr b)) (* (caddr a) (cadr b)))
        (- (* (caddr a) (car b)) (* (car a) (caddr b)))
        (- (* (car a) (cadr b)) (* (cadr a) (car b)))))

;; Rounds to the nearest whole number, halves away from zero.
(defun dp:round (v) (if (minusp v) (- (fix (+ (- v) 0.5))) (fix (+ v 0.5))))

;; "+12", "-8", "0".
(defun dp:signed (mm) (cond ((> mm 0) (strcat "+" (itoa mm))) (t (itoa mm))))

;; The vertices (world coordinates) of one selected object.
(defun dp:points (en / ed typ out v vd flag)
  (setq ed (entget en) typ (cdr (assoc 0 ed)) out '())
  (cond
    ((= typ "POINT") (setq out (list (cdr (assoc 10 ed)))))
    ((= typ "INSERT") (setq out (list (trans (cdr (assoc 10 ed)) en 0))))
    ((= typ "LWPOLYLINE")
     ;; LWPOLYLINE vertices are 2D in the object's system; its elevation is group 38.
     (foreach g ed
       (if (= (car g) 10)
         (setq out (cons (trans (list (cadr g) (caddr g) (cond ((cdr (assoc 38 ed))) (0.0))) en 0) out))))
     (setq out (reverse out)))
    ((= typ "POLYLINE")
     (setq flag (cdr (assoc 70 ed)))
     ;; Polygon and polyface meshes (16, 64) are not checked.
     (if (zerop (logand flag 80))
       (progn
         (setq v (entnext en))
         (while (and v (= (cdr (assoc 0 (setq vd (entget v)))) "VERTEX"))
           ;; Spline frame control points (16) are not vertices of the line.
           (if (zerop (logand (cdr (assoc 70 vd)) 16))
             (setq out (cons (if (= 8 (logand flag 8))
                               (cdr (assoc 10 vd))
                               (trans (cdr (assoc 10 vd)) en 0))
                             out)))
           (setq v (entnext v)))
         (setq out (reverse out))))))
  out)

(defun c:DEVPLANE (/ p1 p2 p3 n ss i pts zp mm h cnt mn mx lay)
  (setq p1 (getpoint "\nПервая точка проектной плоскости: "))
  (if p1 (setq p2 (getpoint p1 "\nВторая точка проектной плоскости: ")))
  (if p2 (setq p3 (getpoint p1 "\nТретья точка проектной плоскости: ")))
  (if p3
    (progn
      ;; Picked points are in the current UCS; the plane is built in world coordinates.
      (setq p1 (trans p1 1 0) p2 (trans p2 1 0) p3 (trans p3 1 0)
            n (dp:cross (dp:sub p2 p1) (dp:sub p3 p1)))
      (cond
        ((< (distance '(0 0 0) n) 1e-9)
         (princ "\nТочки плоскости лежат на одной прямой - плоскость не задана."))
        ((< (abs (caddr n)) 1e-9)
         (princ "\nПлоскость вертикальна - отметку на ней не определить."))
        (t
         (princ "\nВыберите точки, блоки, полилинии для проверки: ")
         (if (setq ss (ssget '((0 . "POINT,INSERT,LWPOLYLINE,POLYLINE"))))
           (progn
             (setq h (getdist (strcat "\nВысота текста <" (rtos (getvar "TEXTSIZE") 2 3) ">: ")))
             (if (not (and h (> h 0))) (setq h (getvar "TEXTSIZE")))
             (setq lay (getvar "CLAYER") i 0 cnt 0)
             (while (< i (sslength ss))
               (foreach p (dp:points (ssname ss i))
                 ;; Plane elevation at the point's plan position.
                 (setq zp (- (caddr p1)
                             (/ (+ (* (car n) (- (car p) (car p1))) (* (cadr n) (- (cadr p) (cadr p1))))
                                (caddr n)))
                       mm (dp:round (* 1000.0 (- (caddr p) zp)))
                       cnt (1+ cnt)
                       mn (if mn (min mn mm) mm)
                       mx (if mx (max mx mm) mm))
                 (princ (strcat "\nX=" (rtos (car p) 2 3) " Y=" (rtos (cadr p) 2 3)
                                " Z=" (rtos (caddr p) 2 3) " проект " (rtos zp 2 3)
                                " отклонение " (dp:signed mm) " мм"))
                 (entmake (list '(0 . "TEXT") (cons 8 lay) (cons 7 (getvar "TEXTSTYLE")) (cons 40 h)
                                (cons 10 (list (+ (car p) (* 0.5 h)) (+ (cadr p) (* 0.5 h)) (caddr p)))
                                (cons 1 (dp:signed mm)))))
               (setq i (1+ i)))
             (if (> cnt 0)
               (princ (strcat "\nПроверено точек: " (itoa cnt) ", отклонения от "
                              (dp:signed mn) " до " (dp:signed mx) " мм."))
               (princ "\nВ выбранных объектах нет точек для проверки."))))))))
  (princ))

(princ "\nzenroZo: DEVPLANE загружена.")
(princ)
